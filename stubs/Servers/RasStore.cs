// Stands in for the data layer of the RAS register (the register of academic staff, an outside
// system): reads and writes its database (tables from db/ras.sql, the same that the back end's own
// SQL reads and writes) for the RAS and RAS portal stand-ins, and shapes persons the way the back
// end's RAS clients deserialize them. A person is the person part of its lot's current commit, with
// the current academic rank (position), degree and publication parts of that commit.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Npgsql;

namespace Servers
{
    internal sealed class RasStore
    {
        private readonly string connectionString;

        public RasStore(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public IDbConnection Open()
        {
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        #region Rows

        internal class NomRow
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string NameAlt { get; set; }
            public string Code { get; set; }
            public string Alias { get; set; }
            public bool IsActive { get; set; }
            public int ViewOrder { get; set; }
            public int Version { get; set; }
        }

        internal class ResearchAreaRow : NomRow
        {
            public int? ParentId { get; set; }
        }

        internal class InstitutionRow
        {
            public int Id { get; set; }
            public string Uic { get; set; }
            public string Name { get; set; }
            public string NameAlt { get; set; }
            public int? ParentId { get; set; }
            public bool IsActive { get; set; }
            public int? LotNumber { get; set; }
        }

        internal class PersonRow
        {
            /// <summary>The person's lot id.</summary>
            public int Id { get; set; }
            public int LotNumber { get; set; }
            public int CommitId { get; set; }
            /// <summary>The person row of the current commit.</summary>
            public int PersonId { get; set; }
            public int State { get; set; }
            public string Name { get; set; }
            public string NameAlt { get; set; }
            public string Uin { get; set; }
            public int? GenderId { get; set; }
            public DateTime? BirthDate { get; set; }
            public int? CitizenshipId { get; set; }
            public bool IsActive { get; set; }
            public int? CountryId { get; set; }
            public int? DistrictId { get; set; }
            public int? MunicipalityId { get; set; }
            public int? SettlementId { get; set; }
            public string PostCode { get; set; }
            public string Phone { get; set; }
            public string Fax { get; set; }
            public string Email { get; set; }
            public string ProfessionalExperience { get; set; }
            public string ProfessionalExperienceAlt { get; set; }
            public string KeyWords { get; set; }
            public string KeyWordsAlt { get; set; }
        }

        internal class DegreeRow
        {
            public int Id { get; set; }
            public int CommitId { get; set; }
            public int? AcademicDegreeTypeId { get; set; }
            public int? InstitutionId { get; set; }
            public int InstitutionRegisterType { get; set; }
            public string OrganizationName { get; set; }
            public string OrganizationNameAlt { get; set; }
            public int? CountryId { get; set; }
            public string DiplomaNum { get; set; }
            public DateTime? DiplomaDate { get; set; }
            public string ScienceSpecialty { get; set; }
            public string ScienceSpecialtyAlt { get; set; }
        }

        internal class RankRow
        {
            public int Id { get; set; }
            public int CommitId { get; set; }
            public int? AcademicRankTypeId { get; set; }
            public int? InstitutionId { get; set; }
            public int? InstitutionByParentId { get; set; }
            public int? ResearchAreaId { get; set; }
            public DateTime? ContractDate { get; set; }
            public string ContractNum { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
            public string Fax { get; set; }
            public string AdditionalInformation { get; set; }
            public bool IsCurrent { get; set; }
        }

        internal class HonorableTitleRow
        {
            public int Id { get; set; }
            public int PersonId { get; set; }
            public int? HonorableTitleId { get; set; }
            public string OrganizationName { get; set; }
            public DateTime? ContractDate { get; set; }
        }

        internal class LanguageRow
        {
            public int Id { get; set; }
            public int PersonId { get; set; }
            public int? LanguageId { get; set; }
            public int? ReadingId { get; set; }
            public int? WritingId { get; set; }
            public int? SpeakingId { get; set; }
        }

        internal class PublicationRow
        {
            public int Id { get; set; }
            public int CommitId { get; set; }
            public int? PublicationTypeId { get; set; }
            public string Code { get; set; }
            public string OriginalTitle { get; set; }
            public string Title { get; set; }
            public string TitleAlt { get; set; }
            public string CoAuthors { get; set; }
            public string CoAuthorsAlt { get; set; }
            public string Edition { get; set; }
            public string PublicationIndex { get; set; }
            public int? Year { get; set; }
            public int? LanguageId { get; set; }
        }

        internal class PersonResearchAreaRow
        {
            public int Id { get; set; }
            public int PersonId { get; set; }
            public int ResearchAreaId { get; set; }
        }

        #endregion

        /// <summary>
        /// Reference lists and institutions read once per request, on first use.
        /// </summary>
        internal sealed class Lookups
        {
            private readonly IDbConnection connection;
            private readonly Dictionary<string, Dictionary<int, NomRow>> lists = new Dictionary<string, Dictionary<int, NomRow>>();
            private Dictionary<int, InstitutionRow> institutions;

            public Lookups(IDbConnection connection)
            {
                this.connection = connection;
            }

            public NomRow Row(string table, int? id)
            {
                if (!id.HasValue) return null;
                Dictionary<int, NomRow> list;
                if (!lists.TryGetValue(table, out list))
                {
                    var rows = table == "researcharea"
                        ? connection.Query<ResearchAreaRow>("select * from researcharea").Cast<NomRow>()
                        : connection.Query<NomRow>("select * from " + table);
                    list = rows.ToDictionary(r => r.Id);
                    lists[table] = list;
                }
                NomRow row;
                return list.TryGetValue(id.Value, out row) ? row : null;
            }

            /// <summary>
            /// A reference item in the nomenclature shape the back end's classes read.
            /// </summary>
            public object Item(string table, int? id)
            {
                var row = Row(table, id);
                if (row == null) return null;
                var area = row as ResearchAreaRow;
                if (area != null)
                {
                    return new { area.Id, area.Name, area.NameAlt, area.Code, area.Alias, area.IsActive, area.ViewOrder, area.Version, area.ParentId };
                }
                return new { row.Id, row.Name, row.NameAlt, row.Code, row.Alias, row.IsActive, row.ViewOrder, row.Version };
            }

            public InstitutionRow Institution(int? id)
            {
                if (!id.HasValue) return null;
                if (institutions == null)
                {
                    institutions = connection.Query<InstitutionRow>("select * from institution").ToDictionary(i => i.Id);
                }
                InstitutionRow row;
                return institutions.TryGetValue(id.Value, out row) ? row : null;
            }
        }

        /// <summary>
        /// Collects the WHERE conditions of a person search and their parameters.
        /// </summary>
        internal sealed class PersonQuery
        {
            private readonly List<string> conditions = new List<string>();

            public DynamicParameters Parameters { get; } = new DynamicParameters();

            public void Add(string condition, object values = null)
            {
                conditions.Add(condition);
                if (values != null) Parameters.AddDynamicParams(values);
            }

            public string Where
            {
                get { return conditions.Count == 0 ? "" : " where " + string.Join(" and ", conditions); }
            }
        }

        /// <summary>
        /// The current person of each lot, as "p": the lot's commit in state 3 or 4 and its person part;
        /// the lot number is the lot id where none is given.
        /// </summary>
        internal const string Persons = @"(select rc.lotid as id, coalesce(e.lotnumber, rc.lotid) as lotnumber, rc.id as commitid, rc.state, e.id as personid,
                coalesce(e.name, nullif(concat_ws(' ', e.firstname, e.middlename, e.lastname), '')) as name,
                coalesce(e.namealt, nullif(concat_ws(' ', e.firstnamealt, e.middlenamealt, e.lastnamealt), '')) as namealt,
                e.uin, e.genderid, e.birthdate, e.citizenshipid, e.isactive, e.countryid, e.districtid, e.municipalityid, e.settlementid,
                e.postcode, e.phone, e.fax, e.email, e.professionalexperience, e.professionalexperiencealt, e.keywords, e.keywordsalt
            from rascommit rc
            join personpart pp on pp.id = rc.id and pp.state in (3, 4)
            join person e on e.id = pp.entityid
            where rc.state in (3, 4)) p";

        /// <summary>
        /// The current entries of one part of the person's commits, as "alias" with its part as "aliasp".
        /// </summary>
        internal static string Parts(string entity, string alias) =>
            $"{entity}part {alias}p join {entity} {alias} on {alias}.id = {alias}p.entityid and {alias}p.state in (3, 4)";

        /// <summary>
        /// Persons matching the query, ordered by name, with the number of all matches.
        /// </summary>
        public List<PersonRow> FindPersons(IDbConnection connection, PersonQuery query, int offset, int? limit, out int totalCount)
        {
            totalCount = connection.ExecuteScalar<int>("select count(*) from " + Persons + query.Where, query.Parameters);
            var sql = new StringBuilder("select p.* from " + Persons).Append(query.Where).Append(" order by p.name, p.id");
            if (limit.HasValue) sql.Append(" limit ").Append(Math.Max(limit.Value, 0));
            if (offset > 0) sql.Append(" offset ").Append(offset);
            return connection.Query<PersonRow>(sql.ToString(), query.Parameters).ToList();
        }

        public PersonRow GetPerson(IDbConnection connection, string column, int value)
        {
            return connection.QuerySingleOrDefault<PersonRow>("select * from " + Persons + " where p." + column + " = @value", new { value });
        }

        /// <summary>Rows of a table of the stand-in's own that names the person row.</summary>
        private static ILookup<int, T> ByPerson<T>(IDbConnection connection, string table, IEnumerable<PersonRow> persons, Func<T, int> personId)
        {
            var ids = persons.Select(p => p.PersonId).ToArray();
            return connection.Query<T>("select * from " + table + " where personid = any(@ids) order by id", new { ids })
                .ToLookup(personId);
        }

        private const string RankColumns = @"select x.id, xp.commitid, x.academicranktypeid, x.institutionid, x.institutionbyparentid, x.researchareaid,
            x.dateofcontract as contractdate, x.numberofcontract as contractnum, x.email, x.phone, x.fax, x.additionalinformation, x.iscurrent from ";

        private const string DegreeColumns = @"select x.id, xp.commitid, x.academicdegreetypeid, x.institutionid, coalesce(x.institutionregistertype, 1) as institutionregistertype,
            x.organizationname, x.organizationnamealt, x.countryid, x.diplomanumber as diplomanum, x.diplomadate, x.sciencespecialty, x.sciencespecialtyalt from ";

        private const string PublicationColumns = @"select x.id, xp.commitid, x.typeid as publicationtypeid, x.code, x.originaltitle, x.title, x.titlealt,
            x.coauthors, x.coauthorsalt, x.edition, x.publicationindex, x.year, x.languageid from ";

        /// <summary>The current entries of one part of the persons' commits, by commit.</summary>
        private static ILookup<int, T> ByCommit<T>(IDbConnection connection, string columns, string entity, IEnumerable<PersonRow> persons, Func<T, int> commitId)
        {
            var ids = persons.Select(p => p.CommitId).ToArray();
            return connection.Query<T>(columns + Parts(entity, "x") + " where xp.commitid = any(@ids) order by x.id", new { ids })
                .ToLookup(commitId);
        }

        /// <summary>
        /// The person as the main register's nomenclature DTO reads it (RndScientistCommitNomenclatureDto):
        /// positions as AcademicRanks, scientific degrees as AcademicDegrees, each with its
        /// institution and the institution's parent.
        /// </summary>
        public List<object> NomenclatureItems(IDbConnection connection, List<PersonRow> persons, bool withParts, bool withInstitutions)
        {
            var lookups = new Lookups(connection);
            var ranks = withParts ? ByCommit<RankRow>(connection, RankColumns, "academicrank", persons, r => r.CommitId) : null;
            var degrees = withParts ? ByCommit<DegreeRow>(connection, DegreeColumns, "academicdegree", persons, r => r.CommitId) : null;

            return persons.Select(p => (object)new
            {
                Id = p.Id,
                LotId = p.Id,
                State = p.State,
                Name = p.Name,
                Uin = p.Uin,
                CommitId = p.CommitId,
                Number = p.LotNumber,
                AcademicRanks = withParts
                    ? ranks[p.CommitId].Select(r =>
                    {
                        var institution = lookups.Institution(r.InstitutionId);
                        var parent = lookups.Institution(r.InstitutionByParentId ?? institution?.ParentId);
                        return new
                        {
                            InstitutionId = r.InstitutionId,
                            InstitutionByParentId = r.InstitutionByParentId ?? institution?.ParentId,
                            AcademicRankType = lookups.Item("academicranktype", r.AcademicRankTypeId),
                            IsCurrent = r.IsCurrent,
                            Institution = withInstitutions ? Basic(institution) : null,
                            InstitutionByParent = withInstitutions ? Basic(parent) : null
                        };
                    }).ToList<object>()
                    : new List<object>(),
                AcademicDegrees = withParts
                    ? degrees[p.CommitId].Select(d => (object)new
                    {
                        Id = d.Id,
                        InstitutionId = d.InstitutionId,
                        InstitutionByParentId = lookups.Institution(d.InstitutionId)?.ParentId,
                        AcademicDegreeType = lookups.Item("academicdegreetype", d.AcademicDegreeTypeId)
                    }).ToList()
                    : new List<object>()
            }).ToList();
        }

        private static object Basic(InstitutionRow institution)
        {
            if (institution == null) return null;
            return new
            {
                Name = institution.Name,
                NameAlt = institution.NameAlt,
                Uic = institution.Uic,
                IsActive = institution.IsActive,
                OrganizationLotId = institution.ParentId
            };
        }

        private static object Commit(InstitutionRow institution)
        {
            if (institution == null) return null;
            return new { Number = institution.LotNumber ?? 0, Name = institution.Name, NameAlt = institution.NameAlt };
        }

        /// <summary>
        /// The person as the public portal's DTO reads it (ScientistCommitFromRasDto): the main
        /// register calls scientific degrees AcademicRanks and positions AcademicTitles.
        /// </summary>
        public List<object> PortalItems(IDbConnection connection, List<PersonRow> persons)
        {
            var lookups = new Lookups(connection);
            var degrees = ByCommit<DegreeRow>(connection, DegreeColumns, "academicdegree", persons, r => r.CommitId);
            var ranks = ByCommit<RankRow>(connection, RankColumns, "academicrank", persons, r => r.CommitId);
            var honorableTitles = ByPerson<HonorableTitleRow>(connection, "personhonorabletitle", persons, r => r.PersonId);
            var languages = ByPerson<LanguageRow>(connection, "personlanguage", persons, r => r.PersonId);
            var publications = ByCommit<PublicationRow>(connection, PublicationColumns, "publication", persons, r => r.CommitId);
            var researchAreas = ByPerson<PersonResearchAreaRow>(connection, "personresearcharea", persons, r => r.PersonId);

            return persons.Select(p => (object)new
            {
                LotId = p.Id,
                ScientistBasic = new
                {
                    Name = p.Name,
                    NameAlt = p.NameAlt,
                    Gender = lookups.Item("gender", p.GenderId),
                    Citizenship = lookups.Item("country", p.CitizenshipId),
                    LotNumber = p.LotNumber
                },
                Correspondence = new
                {
                    Country = lookups.Item("country", p.CountryId),
                    District = lookups.Item("district", p.DistrictId),
                    Municipality = lookups.Item("municipality", p.MunicipalityId),
                    Settlement = lookups.Item("settlement", p.SettlementId),
                    PostCode = p.PostCode,
                    Phone = p.Phone,
                    Fax = p.Fax,
                    Email = p.Email
                },
                AcademicRanks = degrees[p.CommitId].Select(d =>
                {
                    var institution = lookups.Institution(d.InstitutionId);
                    var type = lookups.Row("academicdegreetype", d.AcademicDegreeTypeId);
                    return new
                    {
                        OrganizationLotId = d.InstitutionId,
                        AcademicRank = type == null ? null : new { type.Id, type.Name, type.NameAlt },
                        DiplomaNum = d.DiplomaNum,
                        DiplomaDate = d.DiplomaDate,
                        Country = lookups.Item("country", d.CountryId),
                        AcademicRankOrganization = d.OrganizationName ?? institution?.Name,
                        AcademicRankOrganizationAlt = d.OrganizationNameAlt ?? institution?.NameAlt,
                        ScienceSpecialty = d.ScienceSpecialty,
                        ScienceSpecialtyAlt = d.ScienceSpecialtyAlt,
                        InstitutionRegisterType = d.InstitutionRegisterType
                    };
                }).ToList(),
                AcademicTitles = ranks[p.CommitId].Select(r =>
                {
                    // A position at a faculty belongs to the faculty's parent organisation.
                    var institution = lookups.Institution(r.InstitutionId);
                    var parent = lookups.Institution(r.InstitutionByParentId ?? institution?.ParentId);
                    var type = lookups.Row("academicranktype", r.AcademicRankTypeId);
                    return new
                    {
                        OrganizationLotId = parent != null ? parent.Id : r.InstitutionId,
                        OrganizationFacultyLotId = parent != null ? r.InstitutionId : null,
                        AcademicTitle = type == null ? null : new { type.Id, type.Name, type.NameAlt },
                        OrganizationCommit = Commit(parent ?? institution),
                        OrganizationFacultyCommit = parent != null ? Commit(institution) : null,
                        ResearchArea = lookups.Item("researcharea", r.ResearchAreaId),
                        ContractDate = r.ContractDate,
                        ContractNum = r.ContractNum,
                        Email = r.Email,
                        Phone = r.Phone,
                        Fax = r.Fax,
                        AdditionalInformation = r.AdditionalInformation,
                        IsCurrent = r.IsCurrent
                    };
                }).ToList(),
                HonorableTitles = honorableTitles[p.PersonId].Select(h => new
                {
                    OrganizationName = h.OrganizationName,
                    ContractDate = h.ContractDate,
                    Title = lookups.Item("honorabletitle", h.HonorableTitleId)
                }).ToList(),
                Languages = languages[p.PersonId].Select(l => new
                {
                    Id = l.Id,
                    LanguageId = l.LanguageId,
                    Language = lookups.Item("language", l.LanguageId),
                    ReadingId = l.ReadingId,
                    Reading = lookups.Item("languageskilllevel", l.ReadingId),
                    WritingId = l.WritingId,
                    Writing = lookups.Item("languageskilllevel", l.WritingId),
                    SpeakingId = l.SpeakingId,
                    Speaking = lookups.Item("languageskilllevel", l.SpeakingId)
                }).ToList(),
                ScientistOther = new
                {
                    ProfessionalExperience = p.ProfessionalExperience,
                    ProfessionalExperienceAlt = p.ProfessionalExperienceAlt,
                    KeyWords = p.KeyWords,
                    KeyWordsAlt = p.KeyWordsAlt,
                    ScientistOtherResearchAreas = researchAreas[p.PersonId].Select(a => new
                    {
                        Id = a.Id,
                        ResearchAreaId = a.ResearchAreaId,
                        ResearchArea = lookups.Item("researcharea", a.ResearchAreaId)
                    }).ToList()
                },
                Publications = publications[p.CommitId].Select(u => new
                {
                    Id = u.Id,
                    TypeId = u.PublicationTypeId,
                    Type = lookups.Item("publicationtype", u.PublicationTypeId),
                    OriginalTitle = u.OriginalTitle,
                    Title = u.Title,
                    TitleAlt = u.TitleAlt,
                    CoAuthors = u.CoAuthors,
                    CoAuthorsAlt = u.CoAuthorsAlt,
                    Edition = u.Edition,
                    PublicationIndex = u.PublicationIndex,
                    Year = u.Year,
                    LanguageId = u.LanguageId,
                    Language = lookups.Item("language", u.LanguageId),
                    PublicationName = lookups.Row("publicationtype", u.PublicationTypeId)?.Name,
                    LanguageName = lookups.Row("language", u.LanguageId)?.Name,
                    PublicationCode = u.Code
                }).ToList()
            }).ToList();
        }
    }
}
