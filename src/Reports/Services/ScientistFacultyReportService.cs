using System.Collections.Generic;
using System.Linq;
using LanriZa.Reports.Dtos;

namespace LanriZa.Reports.Services
{
    /// <summary>
    /// The hierarchical form of the scientist report: each top-level organisation with its
    /// faculties and their sub-units nested under it. The counts of every organisation come from
    /// ScientistReportService; a row's totals are its own staff plus those of all units under it.
    /// </summary>
    public class ScientistFacultyReportService
    {
        private readonly ScientistReportService scientistReportService;

        public ScientistFacultyReportService(ScientistReportService scientistReportService)
        {
            this.scientistReportService = scientistReportService;
        }

        /// <summary>
        /// Organisations keep the order of the flat report. A unit whose parent organisation is not
        /// in the result is shown at the top level.
        /// </summary>
        public ICollection<ScientistFacultyReportDto> GetScientistFacultyReport(RisDbContext context, ScientistReportFilterDto filter)
        {
            var rows = scientistReportService.GetScientistReport(context, filter)
                                             .Select(Row)
                                             .ToList();

            var lotIds = new HashSet<int>(rows.Select(t => t.OrganizationLotId));
            var topLevel = rows.Where(t => !t.ParentLotId.HasValue || !lotIds.Contains(t.ParentLotId.Value)).ToList();

            foreach (var organization in topLevel)
            {
                AddUnits(organization, rows);
            }

            return topLevel;
        }

        /// <summary>
        /// The figures of a scientist report row as a row of this report.
        /// </summary>
        public static ScientistFacultyReportDto Row(ScientistReportDto source) => new ScientistFacultyReportDto
        {
            OrganizationLotId = source.OrganizationLotId,
            ParentLotId = source.ParentLotId,
            OrganizationName = source.OrganizationName,
            ScientistCount = source.ScientistCount,
            ScientistWithContract = source.ScientistWithContract,
            ScientistWithoutContract = source.ScientistWithoutContract,
            ScientistWithoutTitleCount = source.ScientistWithoutTitleCount,
            ScientistProfessorCount = source.ScientistProfessorCount,
            ScientistDocentCount = source.ScientistDocentCount,
            ScientistAssistantCount = source.ScientistAssistantCount,
            ScientistChiefAssistantCount = source.ScientistChiefAssistantCount,
            PublicationCount = source.PublicationCount,
            DoctorCount = source.DoctorCount,
            DoctorOfScienceCount = source.DoctorOfScienceCount
        };

        /// <summary>
        /// Nests the units of the organisation under it and adds their totals to its own.
        /// </summary>
        private static void AddUnits(ScientistFacultyReportDto organization, List<ScientistFacultyReportDto> rows)
        {
            foreach (var unit in rows.Where(t => t.ParentLotId == organization.OrganizationLotId).ToList())
            {
                AddUnits(unit, rows);
                organization.OrganizationFaculties.Add(unit);

                organization.ScientistCount += unit.ScientistCount;
                organization.ScientistWithContract += unit.ScientistWithContract;
                organization.ScientistWithoutContract += unit.ScientistWithoutContract;
                organization.ScientistWithoutTitleCount += unit.ScientistWithoutTitleCount;
                organization.ScientistProfessorCount += unit.ScientistProfessorCount;
                organization.ScientistDocentCount += unit.ScientistDocentCount;
                organization.ScientistAssistantCount += unit.ScientistAssistantCount;
                organization.ScientistChiefAssistantCount += unit.ScientistChiefAssistantCount;
                organization.PublicationCount += unit.PublicationCount;
                organization.DoctorCount += unit.DoctorCount;
                organization.DoctorOfScienceCount += unit.DoctorOfScienceCount;
            }
        }
    }
}
