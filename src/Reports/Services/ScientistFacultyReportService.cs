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
                                             .Select(t => new ScientistFacultyReportDto
                                             {
                                                 OrganizationLotId = t.OrganizationLotId,
                                                 ParentLotId = t.ParentLotId,
                                                 OrganizationName = t.OrganizationName,
                                                 ScientistCount = t.ScientistCount,
                                                 ScientistWithContract = t.ScientistWithContract,
                                                 ScientistWithoutContract = t.ScientistWithoutContract,
                                                 ScientistWithoutTitleCount = t.ScientistWithoutTitleCount,
                                                 ScientistProfessorCount = t.ScientistProfessorCount,
                                                 ScientistDocentCount = t.ScientistDocentCount,
                                                 ScientistAssistantCount = t.ScientistAssistantCount,
                                                 ScientistChiefAssistantCount = t.ScientistChiefAssistantCount,
                                                 PublicationCount = t.PublicationCount,
                                                 DoctorCount = t.DoctorCount,
                                                 DoctorOfScienceCount = t.DoctorOfScienceCount
                                             })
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
