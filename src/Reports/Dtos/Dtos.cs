using LanriZa.OrganizationModule;
using LanriZa.Reports.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace LanriZa.Reports.Dtos
{
    public class ScientistAcademicTitleResearchAreaInitialQueryReportDto : ScientistAcademicTitleInitialQueryReportDto
    {
        public ScientistAcademicTitleResearchAreaInitialQueryReportDto() { }
    }

    public class ScientistExperienceReportDto
    {
        /// <summary>
        /// ПИ лота организации
        /// </summary>
        public int? OrganizationLotId { get; set; }

        /// <summary>
        /// ПИ лота подразделения
        /// </summary>
        public int? FacultyLotId { get; set; }

        /// <summary>
        /// ПИ родительского лота
        /// </summary>
        public int? ParentLotId { get; set; }

        /// <summary>
        /// Id найденного коммита организации
        /// </summary>
        public int CommitId { get; set; }

        /// <summary>
        /// Наименование организации
        /// </summary>
        public string OrganizationName { get; set; }

        /// <summary>
        /// Звание учёного в рамках организации
        /// </summary>
        public string AcademicRankTypeAlias { get; set; }

        /// <summary>
        /// Кол-во ученых
        /// </summary>
        public int ScientistCount { get; set; }

        /// <summary>
        /// кол-во трудовых договоров
        /// </summary>
        public int ScEmpoymentContractCount { get; set; }

        /// <summary>
        /// Есть ли подразделения
        /// </summary>
        public bool HasFaculty { get; set; }

        /// <summary>
        /// Подразделения
        /// </summary>
        public IList<OrganizationFacultyReportDto> OrganizationFaculties { get; set; }

        /// <summary>
        /// Starts with an empty faculty list so callers can add to it without a null check.
        /// </summary>
        public ScientistExperienceReportDto()
        {
            OrganizationFaculties = new List<OrganizationFacultyReportDto>();
        }
    }

    public class OrganizationFacultyReportDto
    {
        /// <summary>
        /// Id подразделения
        /// </summary>
        public int FacultyId { get; set; }

        /// <summary>
        /// Наименование подразделения
        /// </summary>
        public string FacultyName { get; set; }

        /// <summary>
        /// Звание учёного в рамках подразделения
        /// </summary>
        public string AcademicTitleAlias { get; set; }

        /// <summary>
        /// Кол-во ученых
        /// </summary>
        public int ScientistCount { get; set; }

        /// <summary>
        /// Кол-во трудовых договоров
        /// </summary>
        public int ScEmpoymentContractCount { get; set; }
    }

    /// <summary>
    /// параметры фильтра для отчета по среднему стажу
    /// </summary>
    public class ScientistExperienceReportFilterDto
    {
        /// <summary>
        /// Дата трудового договора до
        /// </summary>
        public DateTime? BeforeYear { get; set; }

        /// <summary>
        /// Дата трудового договора от
        /// </summary>
        public DateTime? AfterYear { get; set; }

        public IList<int> OrganizationLotIds { get; set; }

        //Id лота организации
        public int? CurrentLotId	{ get; set; }

        public OrganizationCommit CurrentLot { get; set; }

        /// <summary>
        /// Starts with an empty list, so GetExpression adds no id condition until ids are given.
        /// </summary>
        public ScientistExperienceReportFilterDto()
        {
            OrganizationLotIds = new List<int>();
        }

        /// <summary>
        /// Builds the extra conditions for the experience report query. Each piece starts with "
        /// and", so the caller appends the result after its own WHERE clause. With no filter set
        /// the result is an empty string.
        /// </summary>
        public string GetExpression()
        {
            string mainWhere = "";

            if (BeforeYear.HasValue)
            {
                // Only the date is written, so the time of day is dropped. The cast gives
                // midnight, which means a contract dated later on the BeforeYear day itself does
                // not match.
                mainWhere += $" and ar.DateOfContract  <= CAST('{BeforeYear.Value.ToString("yyyy-MM-dd")}' AS timestamp)";
            }

            if (AfterYear.HasValue)
            {
                mainWhere += $" and ar.DateOfContract  >= CAST('{AfterYear.Value.ToString("yyyy-MM-dd")}' AS timestamp)";
            }

            // Precondition: CurrentLot must be set whenever CurrentLotId is, because its nested
            // entity is read here with no null check.
            if (CurrentLotId.HasValue)
            {
                // A lot whose basic part has no OrganizationLotId is matched on its own
                // institution. Any other lot is matched on ar.InstitutionByParentId.
                if (!CurrentLot.OrganizationBasicPart.Entity.OrganizationLotId.HasValue)
                {
                    mainWhere += $" and ar.InstitutionId = {CurrentLotId}";
                }
                else
                {
                    mainWhere += $" and ar.InstitutionByParentId = {CurrentLotId}";
                }
            }

            // Joins the ids with commas, for example [3, 7, 9] gives "3,7,9". A single id gives
            // "5" with no comma.
            if (OrganizationLotIds.Any())
            {
                string organizationLotIds = "";

                foreach (var id in OrganizationLotIds)
                {
                    // A comma goes before every id except the first one, so a one-item list has
                    // no commas.
                    if (organizationLotIds.Length > 0)
                    {
                        organizationLotIds += $",{id}";
                    }
                    else
                    {
                        organizationLotIds += $"{id}";
                    }
                }

                mainWhere += $" and i.Id in ({organizationLotIds})";
            }

            return mainWhere;
        }
    }

    /// <summary>
    /// отчёт по сотрудникам организации в разрезе подразделений
    /// </summary>
    public class ScientistFacultyReportDto : ScientistReportDto
    {
        /// <summary>
        /// порядковый номер по порядку сортировки
        /// </summary>
        public int? OrderNumber { get; set; }

        public int? ParentLotId { get; set; }

        public int CommitId { get; set; }

        public List<ScientistFacultyReportDto> OrganizationFaculties { get; set; }

        /// <summary>
        /// нужно ли жирное форматирование для полей при сохранении в Excel
        /// </summary>
        public bool BoldExcelField { get; set; }

        /// <summary>
        /// поля для жирного начертания при сохранении в excel
        /// </summary>
        public static string FieldToBold
        {
            // Returns the property name "OrganizationName" as text. The Excel export compares
            // column names with this value, so renaming the property changes it.
            get
            {
                return nameof(OrganizationName);
            }
        }

        /// <summary>
        /// Starts with an empty nested list so rows can be added without a null check.
        /// </summary>
        public ScientistFacultyReportDto()
        {
            OrganizationFaculties = new List<ScientistFacultyReportDto>();
        }
    }

    /// <summary>
    /// Отчет по разрезу научных специальностей лиц, имеющих ученое звание в разрезах образовательных организаций высшего образования, организаций, осуществляющих деятельность в сфере образования, научных организаций и иных организаций. Первоначальный вариант:
    /// </summary>
    public class ScientistPreviewAcademicTitleResearchAreaInitialReportDto : ScientistPreviewFacultyResearchAreaInitialReportDto
    {
        /// <summary>
        /// Кол-во работ, созданных в течение последних трёх лет
        /// </summary>
        public int PublicationCount { get; set; }

        public PartSearchReportTypeEnum PartType { get; set; }

        public ScientistPreviewAcademicTitleResearchAreaInitialReportDto() { }
    }

    /// <summary>
    /// Отчет по составу аспирантуры в разрезе организаций высшего образования для экспорта:
    /// </summary>
    public class ScientistPreviewFacultyExportDto
    {
        public string OrganizationName { get; set; }

        public string ScientistName { get; set; }

        public string ScientistNameAlt { get; set; }

        /// <summary>
        /// The scientist's position for the preview export: organisation, academic rank, the
        /// research area and professional direction of the position, the science specialty of the
        /// degree and the scientist's lot id in the RAS register.
        /// </summary>
        public string Organization { get; set; }

        public string Title { get; set; }

        public string Scientific_Area { get; set; }

        public string Scientific_Direction { get; set; }

        public string Specialty { get; set; }

        public int? ScientistId { get; set; }

        public ScientistPreviewFacultyExportDto() { }
    }

    /// <summary>
    /// параметры фильтра для отчета по составу аспирантуры в разрезе подразделений
    /// </summary>
    public class ScientistPreviewFacultyFilterDto
    {
        /// <summary>
        /// Тип организации
        /// </summary>
        public int? OrganizationTypeId { get; set; }

        /// <summary>
        /// Id лота организации
        /// </summary>
        public int? CurrentLotId { get; set; }

        public DateTime? DiplomaDateFrom { get; set; }

        public DateTime? DiplomaDateTo { get; set; }

        public DateTime? ContractDateFrom { get; set; }

        public DateTime? ContractDateTo { get; set; }

        public DateTime? ContractDateSuspensionFrom { get; set; }

        public DateTime? ContractDateSuspensionTo { get; set; }

        /// <summary>
        /// Показывать работников, получивших учёные степени, научных специальностей, по которым разрешается прием к защите диссертаций при условии сдачи кандидатских экзаменов, по следующему ОРНИ без даты приостановления трудового договора
        /// </summary>
        public bool ShowWithoutDateSuspension { get; set; }

        public IList<int> OrganizationLotIds { get; set; }

        /// <summary>
        /// Starts with an empty list, so no id condition is added until ids are given.
        /// </summary>
        public ScientistPreviewFacultyFilterDto()
        {
            OrganizationLotIds = new List<int>();
        }

        /// <summary>
        /// Builds the extra conditions for the postgraduate report by faculty. The result starts
        /// with a space and is " " when no filter is set. Every other piece starts with "and", so
        /// the caller appends it after its own WHERE clause.
        /// </summary>
        public string GetExpression()
        {
            string mainWhere = " ";
            // The ids are joined the same way as in ScientistExperienceReportFilterDto: [3, 7, 9]
            // gives "3,7,9".
            if (OrganizationLotIds.Any())
            {
                string organizationLotIds = "";

                foreach (var id in OrganizationLotIds)
                {
                    if (organizationLotIds.Length > 0)
                    {
                        organizationLotIds += $",{id}";
                    }
                    else
                    {
                        organizationLotIds += $"{id}";
                    }
                }

                mainWhere += $" and i.id in ({organizationLotIds})";
            }

            if (DiplomaDateFrom.HasValue)
            {
                // Dates are cut to yyyy-MM-dd and cast to midnight. An upper bound such as
                // DiplomaDateTo therefore includes only values at midnight of that day.
                mainWhere += $"and ad.DiplomaDate >= CAST('{DiplomaDateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp) ";
            }

            if (DiplomaDateTo.HasValue)
            {
                mainWhere += $"and ad.DiplomaDate <= CAST('{DiplomaDateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) ";
            }

            // Setting both contract bounds gives one bracketed range. Setting only one gives a
            // one-sided condition. The result is the same rows either way; only the grouping in
            // the text differs.
            if (ContractDateFrom.HasValue && ContractDateTo.HasValue)
            {
                mainWhere += $"and ( ar.DateOfContract >= CAST('{ContractDateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp)  and  ar.DateOfContract <= CAST('{ContractDateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) )";
            }
            else if (ContractDateFrom.HasValue)
            {
                mainWhere += $"and (ar.DateOfContract >= CAST('{ContractDateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp)) ";
            }
            else if (ContractDateTo.HasValue)
            {
                mainWhere += $"and (ar.DateOfContract <= CAST('{ContractDateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp)) ";
            }

            // With ShowWithoutDateSuspension set, rows with no DismissActDate pass as well.
            // Without it, only rows with a dismissal on or after the date and ar.isCurrent = false
            // pass.
            if (ContractDateSuspensionFrom.HasValue)
            {
                if (ShowWithoutDateSuspension)
                {
                    mainWhere += $"and (((ar.DismissActDate >= CAST('{ContractDateSuspensionFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp)) or (ar.DismissActDate is null))) ";
                }
                else
                {
                    mainWhere += $"and (ar.DismissActDate >= CAST('{ContractDateSuspensionFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp) and ar.isCurrent = false) ";
                }
            }

            // This follows the same rule as the lower bound. When both bounds are set, the two
            // conditions are ANDed, so a null DismissActDate passes both only in the
            // ShowWithoutDateSuspension case.
            if (ContractDateSuspensionTo.HasValue)
            {
                if (ShowWithoutDateSuspension)
                {
                    mainWhere += $"and (((ar.DismissActDate <= CAST('{ContractDateSuspensionTo.Value.ToString("yyyy-MM-dd")}' AS timestamp)) or (ar.DismissActDate is null))) ";
                }
                else
                {
                    mainWhere += $"and (ar.DismissActDate <= CAST('{ContractDateSuspensionTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) and ar.isCurrent = false) ";
                }
            }
            return mainWhere;
        }
    }

    /// <summary>
    /// отчёт по составу аспирантуры в разрезе подразделений
    /// </summary>
    public class ScientistPreviewFacultyReportDto
    {
        public int OrganizationLotId { get; set; }

        public string OrganizationName { get; set; }

        public bool HasFaculties { get; set; }

        public int? ParentLotId { get; set; }

        /// <summary>
        /// список подразделений
        /// </summary>
        public ICollection<FacultyPreviewReportDto> Faculties { get; set; }

        public ICollection<ScientistPreviewReportDto> Scientists { get; set; }

        /// <summary>
        /// Both lists start empty, so an organization with no faculties or scientists still has
        /// non-null collections.
        /// </summary>
        public ScientistPreviewFacultyReportDto()
        {
            Faculties = new List<FacultyPreviewReportDto>();
            Scientists = new List<ScientistPreviewReportDto>();
        }
    }

    /// <summary>
    /// подразделение с сотрудниками
    /// </summary>
    public class FacultyPreviewReportDto
    {
        /// <summary>
        /// Id лота подразделения
        /// </summary>
        public int? FacultyInitialPartId { get; set; }

        /// <summary>
        /// Наименование подразделения
        /// </summary>
        public string FacultyName { get; set; }

        public ICollection<ScientistPreviewReportDto> Scientists { get; set; }

        public FacultyPreviewReportDto()
        {
            Scientists = new List<ScientistPreviewReportDto>();
        }
    }

    /// <summary>
    /// информация о составе аспирантуры в разрезе организации, подразделения и сотрудника
    /// </summary>
    public class ScientistPreviewReportDto
    {
        /// <summary>
        /// ПИ лота сотрудника
        /// </summary>
        public int ScientistLotId { get; set; }

        /// <summary>
        /// ФИО сотрудника на языке документа
        /// </summary>
        public string ScientistName { get; set; }

        public string ScientistNameAlt { get; set; }

        public string ScientistUic { get; set; }
    }

    /// <summary>
    /// информация о составе аспирантуры в разрезе организации, подразделения и сотрудника
    /// </summary>
    public class ScientistPreviewFacultyInitialReportDto
    {
        /// <summary>
        /// ПИ лота организации
        /// </summary>
        public int OrganizationLotId { get; set; }

        /// <summary>
        /// Наименование организации
        /// </summary>
        public string OrganizationName { get; set; }

        /// <summary>
        /// ПИ лота отделения
        /// </summary>
        public int? FacultyLotId { get; set; }

        /// <summary>
        /// Наименование отделения
        /// </summary>
        public string FacultyName { get; set; }

        /// <summary>
        /// ПИ лота сотрудника
        /// </summary>
        public int ScientistLotId { get; set; }

        /// <summary>
        /// ФИО сотрудника на языке документа
        /// </summary>
        public string ScientistName { get; set; }

        public string ScientistNameAlt { get; set; }

        public string ScientistUic { get; set; }
    }

    /// <summary>
    /// Отчет по разрезу научных специальностей лиц, имеющих ученое звание в разрезах образовательных организаций высшего образования, организаций, осуществляющих деятельность в сфере образования, научных организаций и иных организаций для экспорта:
    /// </summary>
    public class ScientistPreviewFacultyResearchAreaExportDto
    {
        public string OrganizationName { get; set; }

        public string FacultyName { get; set; }

        public string ScientistName { get; set; }

        public string ScientistNameAlt { get; set; }

        public string AcademicRankDegreeName { get; set; }

        public string AcademicRankDegreeResearchAreaName { get; set; }
    }

    /// <summary>
    /// параметры фильтра для отчета по разрезу научных специальностей лиц, имеющих ученое звание в разрезах образовательных организаций высшего образования, организаций, осуществляющих деятельность в сфере образования, научных организаций и иных организаций
    /// </summary>
    public class ScientistPreviewFacultyResearchAreaFilterDto
    {
        /// <summary>
        /// Тип организации
        /// </summary>
        public int? OrganizationTypeId { get; set; }

        /// <summary>
        /// Id лота организации
        /// </summary>
        public int? CurrentLotId { get; set; }

        public PartSearchReportTypeEnum? PartType { get; set; }

        public DateTime? DiplomaDateFrom { get; set; }

        public DateTime? DiplomaDateTo { get; set; }

        public DateTime? ContractDateFrom { get; set; }

        public DateTime? ContractDateTo { get; set; }

        public DateTime? ContractDateSuspensionFrom { get; set; }

        public DateTime? ContractDateSuspensionTo { get; set; }

        /// <summary>
        /// Показывать работников, получивших учёные степени, научных специальностей, по которым разрешается прием к защите диссертаций при условии сдачи кандидатских экзаменов, по следующему ОРНИ без даты приостановления трудового договора
        /// </summary>
        public bool ShowWithoutDateSuspension { get; set; }

        /// <summary>
        /// Только действующие звания
        /// </summary>
        public bool IsCurrentAR { get; set; }

        public bool IsRas { get; set; }

        public bool IsRnd { get; set; }

        public int? ResearchAreaId { get; set; }

        /// <summary>
        /// The fund whose applications a research area must have to be exported; NotDefined takes all.
        /// </summary>
        public AppType AppType { get; set; }

        public IList<int> OrganizationLotIds { get; set; }

        /// <summary>
        /// Starts with an empty list, so no id condition is added until ids are given.
        /// </summary>
        public ScientistPreviewFacultyResearchAreaFilterDto()
        {
            OrganizationLotIds = new List<int>();
        }

        /// <summary>
        /// Builds the extra conditions for the research area report. PartType decides whether the
        /// degree table (ad) or the rank table (ar) is filtered.
        /// </summary>
        public string GetExpression()
        {
            string mainWhere = " ";
            // The ids are joined as in the other filters: [3, 7, 9] gives "3,7,9".
            if (OrganizationLotIds.Any())
            {
                string organizationLotIds = "";

                foreach (var id in OrganizationLotIds)
                {
                    if (organizationLotIds.Length > 0)
                    {
                        organizationLotIds += $",{id}";
                    }
                    else
                    {
                        organizationLotIds += $"{id}";
                    }
                }

                mainWhere += $" and i.id in ({organizationLotIds})";
            }

            // When PartType is null or any other value, only the organization id condition
            // applies. All date, Ras, Rnd, research area and IsCurrentAR options are then ignored.
            switch (PartType)
            {
                // Degree mode uses only the diploma dates. The contract and suspension dates and
                // IsCurrentAR have no effect here.
                case PartSearchReportTypeEnum.AcademicDegree:
                    {
                        if (DiplomaDateFrom.HasValue)
                        {
                            mainWhere += $"and ad.DiplomaDate >= CAST('{DiplomaDateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp) ";
                        }

                        if (DiplomaDateTo.HasValue)
                        {
                            mainWhere += $"and ad.DiplomaDate <= CAST('{DiplomaDateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) ";
                        }

                        // IsRas and IsRnd each require the flag on both the degree and p. When
                        // both are set, a row must carry all four flags.
                        if (IsRas)
                        {
                            mainWhere += $" and ad.isRas = true and p.isRas = true ";
                        }

                        if (IsRnd)
                        {
                            mainWhere += $" and ad.isRnd = true and p.isRnd = true";
                        }

                        if (ResearchAreaId.HasValue)
                        {
                            mainWhere += $" and ad.researchAreaId = {ResearchAreaId.Value} ";
                        }
                        break;
                    }
                // Rank mode uses only the contract and suspension dates. The diploma dates have no
                // effect here.
                case PartSearchReportTypeEnum.AcademicRank:
                    {
                        if (ContractDateFrom.HasValue && ContractDateTo.HasValue)
                        {
                            mainWhere += $"and ( ar.DateOfContract >= CAST('{ContractDateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp)  and  ar.DateOfContract <= CAST('{ContractDateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) )";
                        }
                        else if (ContractDateFrom.HasValue)
                        {
                            mainWhere += $"and (ar.DateOfContract >= CAST('{ContractDateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp)) ";
                        }
                        else if (ContractDateTo.HasValue)
                        {
                            mainWhere += $"and (ar.DateOfContract <= CAST('{ContractDateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp)) ";
                        }

                        // The suspension rules match ScientistPreviewFacultyFilterDto. Without
                        // ShowWithoutDateSuspension, this piece requires ar.isCurrent = false.
                        if (ContractDateSuspensionFrom.HasValue)
                        {
                            if (ShowWithoutDateSuspension)
                            {
                                mainWhere += $"and (((ar.DismissActDate >= CAST('{ContractDateSuspensionFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp)) or (ar.DismissActDate is null))) ";
                            }
                            else
                            {
                                mainWhere += $"and (ar.DismissActDate >= CAST('{ContractDateSuspensionFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp) and ar.isCurrent = false) ";
                            }
                        }

                        if (ContractDateSuspensionTo.HasValue)
                        {
                            if (ShowWithoutDateSuspension)
                            {
                                mainWhere += $"and (((ar.DismissActDate <= CAST('{ContractDateSuspensionTo.Value.ToString("yyyy-MM-dd")}' AS timestamp)) or (ar.DismissActDate is null))) ";
                            }
                            else
                            {
                                mainWhere += $"and (ar.DismissActDate <= CAST('{ContractDateSuspensionTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) and ar.isCurrent = false) ";
                            }
                        }

                        if (IsRas)
                        {
                            mainWhere += $" and ar.isRas = true and p.isRas = true ";
                        }

                        if (IsRnd)
                        {
                            mainWhere += $" and ar.isRnd = true and p.isRnd = true";
                        }

                        if (ResearchAreaId.HasValue)
                        {
                            mainWhere += $" and ar.researchAreaId = {ResearchAreaId.Value}";
                        }

                        // Combining IsCurrentAR with a suspension date while
                        // ShowWithoutDateSuspension is off asks for both ar.isCurrent = true and
                        // ar.isCurrent = false, so no rank rows match.
                        if (IsCurrentAR)
                        {
                            mainWhere += $" and ar.isCurrent = true ";
                        }
                        break;
                    }
            }

            return mainWhere;
        }
    }

    /// <summary>
    /// отчёт в разрезе научных специальностей лиц, имеющих ученое звание в разрезах образовательных организаций высшего образования, организаций, осуществляющих деятельность в сфере образования, научных организаций и иных организаций
    /// </summary>
    public class ScientistPreviewFacultyResearchAreaReportDto
    {
        public int OrganizationLotId { get; set; }

        public string OrganizationName { get; set; }

        public bool HasFaculties { get; set; }

        public int? ParentLotId { get; set; }

        /// <summary>
        /// список подразделений
        /// </summary>
        public ICollection<FacultyPreviewResearchAreaReportDto> Faculties { get; set; }

        public ICollection<ScientistPreviewResearchAreaReportDto> Scientists { get; set; }

        /// <summary>
        /// A professional direction's figures for the research-area export: its area, field and
        /// RNF entry, what its scientists published (by kind), its patents, their h-indices and
        /// Cybele evaluations, and the applications of its organisations by fund and outcome.
        /// </summary>
        public string ScientificArea { get; set; }

        public KwaGroupKey? KwaGroupKey { get; set; }

        public ScientificSubArea? ScientificSubArea { get; set; }

        public string Rnf { get; set; }

        public string ResearchArea { get; set; }

        public int? CnNoCitationsJournal { get; set; }

        public int? CnFullReportedPeerJournal { get; set; }

        public int? CnMonographicInterBookOllowTeach { get; set; }

        public int? CnMonographicInterBookPublished { get; set; }

        public int? CnCatalog { get; set; }

        public int? CnManuscript { get; set; }

        public int? CnArt { get; set; }

        public int? Participants { get; set; }

        public int? CnPatent { get; set; }

        public int? CnHIndexScopusCount { get; set; }

        public int? CnHIndexWosCount { get; set; }

        public int? InProgressCommonAppByYear { get; set; }

        public int? RejectedCommonAppByYear { get; set; }

        public int? FinishedCommonAppByYear { get; set; }

        public int? InProgressSnfAppByYear { get; set; }

        public int? RejectedSnfAppByYear { get; set; }

        public int? FinishedSnfAppByYear { get; set; }

        public int? InProgressRgAppByYear { get; set; }

        public int? RejectedRgAppByYear { get; set; }

        public int? FinishedRgAppByYear { get; set; }

        public int? InProgressInfrastructureAppByYear { get; set; }

        public int? RejectedInfrastructureAppByYear { get; set; }

        public int? FinishedInfrastructureAppByYear { get; set; }

        public bool? HasCharacterEvaluationInCybele { get; set; }

        public ScientistPreviewFacultyResearchAreaReportDto()
        {
            Faculties = new List<FacultyPreviewResearchAreaReportDto>();
            Scientists = new List<ScientistPreviewResearchAreaReportDto>();
        }
    }

    /// <summary>
    /// подразделение с сотрудниками
    /// </summary>
    public class FacultyPreviewResearchAreaReportDto
    {
        /// <summary>
        /// Id лота подразделения
        /// </summary>
        public int? FacultyInitialPartId { get; set; }

        /// <summary>
        /// Наименование подразделения
        /// </summary>
        public string FacultyName { get; set; }

        public ICollection<ScientistPreviewResearchAreaReportDto> Scientists { get; set; }

        public FacultyPreviewResearchAreaReportDto()
        {
            Scientists = new List<ScientistPreviewResearchAreaReportDto>();
        }
    }

    /// <summary>
    /// информация о составе аспирантуры в разрезе организации, подразделения и сотрудника
    /// </summary>
    public class ScientistPreviewResearchAreaReportDto
    {
        /// <summary>
        /// ПИ лота сотрудника
        /// </summary>
        public int ScientistLotId { get; set; }

        /// <summary>
        /// ФИО сотрудника на языке документа
        /// </summary>
        public string ScientistName { get; set; }

        public string ScientistNameAlt { get; set; }

        public string ScientistUic { get; set; }

        public string AcademicRankDegreeName { get; set; }

        public string AcademicRankDegreeResearchAreaName { get; set; }
    }

    /// <summary>
    /// первоначальный вариант отчёта в разрезе научных специальностей лиц, имеющих ученое звание в разрезах образовательных организаций высшего образования, организаций, осуществляющих деятельность в сфере образования, научных организаций и иных организаций
    /// </summary>
    public class ScientistPreviewFacultyResearchAreaInitialReportDto
    {
        public int OrganizationLotId { get; set; }

        public string OrganizationName { get; set; }

        public int? FacultyLotId { get; set; }

        public string FacultyName { get; set; }

        public int ScientistLotId { get; set; }

        public string ScientistName { get; set; }

        public string ScientistNameAlt { get; set; }

        public string ScientistUic { get; set; }

        public string AcademicRankDegreeName { get; set; }

        public int AcademicRankDegreeTypeId { get; set; }

        public string AcademicRankDegreeResearchAreaName { get; set; }
    }

    /// <summary>
    /// публикации по научным специальностям сотрудников организации
    /// </summary>
    public class ScientistPublicationResearchAreaReportDto
    {
        /// <summary>
        /// id коммита сотрудника для сортировки
        /// </summary>
        public int ScientistCommitId { get; set; }

        /// <summary>
        /// id лота организации
        /// </summary>
        public int InstitutionId { get; set; }

        /// <summary>
        /// название лота организации
        /// </summary>
        public string InstitutionName { get; set; }

        /// <summary>
        /// id научной специальности
        /// </summary>
        public int ResearchAreaId { get; set; }

        /// <summary>
        /// код и название научной специальности
        /// </summary>
        public string ResearchAreaName { get; set; }

        /// <summary>
        /// кол-во публикаций
        /// </summary>
        public int PublicationCount { get; set; }

        public int? RowNumber { get; set; }
    }

    public class ScientistPublicationResearchAreaReportFilterDto
    {
        public int? YearFrom { get; set; }
        public int? YearTo { get; set; }
        public int? OrganizationTypeId { get; set; }
        public int? ResearchAreaId { get; set; }

        /// <summary>
        /// Holds the conditions shared by the rank and degree variants: institution type and the
        /// inclusive publication year range. For example, YearFrom 2019 and YearTo 2021 give p.Year
        /// &gt;= 2019 and p.Year &lt;= 2021.
        /// </summary>
        private string GetMainExpression()
        {
            string where = "";
            if (OrganizationTypeId.HasValue)
            {
                where += $" and i.institutiontype = {OrganizationTypeId.Value} ";
            }

            if (YearFrom.HasValue)
            {
                where += $" and p.Year >= {YearFrom.Value} ";
            }

            if (YearTo.HasValue)
            {
                where += $" and p.Year <= {YearTo.Value} ";
            }

            return where;
        }

        /// <summary>
        /// Rank variant: the research area is matched on the ar alias.
        /// </summary>
        public string GetRankExpression()
        {
            string where = GetMainExpression();

            if (ResearchAreaId.HasValue)
            {
                where += $" and ar.researchAreaId = {ResearchAreaId.Value} ";
            }
            return where;
        }

        /// <summary>
        /// Degree variant: the research area is matched on the ad alias.
        /// </summary>
        public string GetDegreeExpression()
        {
            string where = GetMainExpression();

            if (ResearchAreaId.HasValue)
            {
                where += $" and ad.researchAreaId = {ResearchAreaId.Value} ";
            }

            return where;
        }
    }

    /// <summary>
    /// данные отчета по сотрудникам организации в разрезе подразделений
    /// </summary>
    public class ScientistReportDto
    {
        public int OrganizationLotId { get; set; }

        public int? ParentLotId { get; set; }

        public string OrganizationName { get; set; }

        /// <summary>
        /// Кол-во ученых
        /// </summary>
        public int ScientistCount { get; set; }

        /// <summary>
        /// Кол-во сотрудников с трудовыми договорами
        /// </summary>
        public int ScientistWithContract { get; set; }

        /// <summary>
        /// Кол-во сотрудников без трудовых договоров
        /// </summary>
        public int ScientistWithoutContract { get; set; }

        public int ScientistWithoutTitleCount { get; set; }

        /// <summary>
        /// Кол-во сотрудников профессорах
        /// </summary>
        public int ScientistProfessorCount { get; set; }

        /// <summary>
        /// Кол-во сотрудников доцентах
        /// </summary>
        public int ScientistDocentCount { get; set; }

        /// <summary>
        /// Кол-во сотрудников ассистенте
        /// </summary>
        public int ScientistAssistantCount { get; set; }

        /// <summary>
        /// Кол-во сотрудников старших ассистентах
        /// </summary>
        public int ScientistChiefAssistantCount { get; set; }

        /// <summary>
        /// Количество работ за последние 3 года
        /// </summary>
        public int PublicationCount { get; set; }

        /// <summary>
        /// кандидаты наук
        /// </summary>
        public int DoctorCount { get; set; }

        /// <summary>
        ///  доктор наук
        /// </summary>
        public int DoctorOfScienceCount { get; set; }
    }

    /// <summary>
    /// параметры фильтра для отчета по сотрудникам организаций в разрезе подразделений
    /// </summary>
    public class ScientistReportFilterDto
    {
        /// <summary>
        /// Дата трудового договора от
        /// </summary>
        public DateTime? DateFrom { get; set; }

        /// <summary>
        /// Дата трудового договора до
        /// </summary>
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// ученая степень присвоена от
        /// </summary>
        public int? YearFrom { get; set; }

        /// <summary>
        /// ученая степень присвоена до
        /// </summary>
        public int? YearTo { get; set; }

        /// <summary>
        /// Тип организации
        /// </summary>
        public int? OrganizationTypeId { get; set; }

        /// <summary>
        /// параметр сортировки
        /// </summary>
        public ScientistReportOrderEnum? ScientistReportOrderEnum { get; set; }

        public IList<int> OrganizationLotIds { get; set; }

        /// <summary>
        /// Starts with an empty list, so no id condition is added until ids are given.
        /// </summary>
        public ScientistReportFilterDto()
        {
            OrganizationLotIds = new List<int>();
        }

        /// <summary>
        /// Builds the extra conditions for the staff report by organization. The year bounds apply
        /// to the pb alias here, while GetFacultyExpression uses p.
        /// </summary>
        public string GetExpression()
        {
            string mainWhere = "";
            if (OrganizationLotIds.Any())
            {
                string organizationLotIds = "";

                // The ids are joined with commas as in the other filters: [3, 7, 9] gives "3,7,9".

                foreach (var id in OrganizationLotIds)
                {
                    if (organizationLotIds.Length > 0)
                    {
                        organizationLotIds += $",{id}";
                    }
                    else
                    {
                        organizationLotIds += $"{id}";
                    }
                }

                mainWhere += $" and i.Id in ({organizationLotIds}) ";
            }

            if (DateFrom.HasValue)
            {
                mainWhere += $"and ar.DateOfContract >= CAST('{DateFrom.Value.ToString("yyyy-MM-dd")}' AS timestamp) ";
            }

            if (DateTo.HasValue)
            {
                mainWhere += $"and ar.DateOfContract <= CAST('{DateTo.Value.ToString("yyyy-MM-dd")}' AS timestamp) ";
            }

            if (YearFrom.HasValue)
            {
                mainWhere += $"and pb.Year >= {YearFrom.Value} ";
            }

            if (YearTo.HasValue)
            {
                mainWhere += $"and pb.Year <= {YearTo.Value}";
            }


            return mainWhere;
        }

        /// <summary>
        /// Builds conditions for the faculty level query. It filters on satr.ContractDate, casts to
        /// DATETIME2 instead of timestamp, and does not use OrganizationLotIds. The result is " "
        /// when no filter is set.
        /// </summary>
        public string GetFacultyExpression()
        {
            string mainWhere = " ";
            if (DateFrom.HasValue)
            {
                // The date is written without a time, so DateTo includes only values at midnight
                // of that day.
                mainWhere += $"and satr.ContractDate >= CAST('{DateFrom.Value.ToString("yyyy-MM-dd")}' AS DATETIME2) ";
            }

            if (DateTo.HasValue)
            {
                mainWhere += $"and satr.ContractDate <= CAST('{DateTo.Value.ToString("yyyy-MM-dd")}' AS DATETIME2) ";
            }

            if (YearFrom.HasValue)
            {
                mainWhere += $"and p.Year >= {YearFrom.Value} ";
            }

            if (YearTo.HasValue)
            {
                mainWhere += $"and p.Year <= {YearTo.Value}";
            }

            return mainWhere;
        }
    }

    /// <summary>
    /// отчет о составе аспирантуры для первоначального запроса
    /// </summary>
    public class ScientistReportInitialQueryReportDto
    {
        public int OrganizationLotId { get; set; }

        public int? FacultyLotId { get; set; }

        public string AcademicRankTypeAlias { get; set; }

        public string OrganizationName { get; set; }

        public int ScientistLotId { get; set; }

        public int AcademicRankId { get; set; }

        public int PublicationCount { get; set; }

        public int ScientistCount { get; set; }

        public int DoctorTitleCount { get; set; }

        public int DoctorOfScienceTitleCount { get; set; }

        /// <summary>
        /// Nullable, so a row can leave this unset instead of reporting false.
        /// </summary>
        public bool? HasMore { get; set; }
    }
}
