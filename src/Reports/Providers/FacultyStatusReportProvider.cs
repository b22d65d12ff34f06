/*
 * Flattens the scientist report by organisation and faculty into the rows of one sheet. ExportAll
 * asks the faculty report service for the report ordered by organisation name, numbers each
 * top-level organisation and marks it bold. AddWithUnits then appends that organisation and, depth
 * first, every unit below it, so each unit directly follows its parent. Only top-level rows are
 * numbered and set bold here.
 */
using System.Collections.Generic;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using LanriZa.Reports.Services;

namespace LanriZa.Reports.Providers
{
    /// <summary>
    /// The scientist report by organisation and faculty (ScientistFacultyReportService) as the rows
    /// of one sheet: each organisation numbered and bold, its units after it.
    /// </summary>
    public class FacultyStatusReportProvider
    {
        private readonly ScientistFacultyReportService scientistFacultyReportService;
        private readonly RisDbContext context;

        public FacultyStatusReportProvider(ScientistFacultyReportService scientistFacultyReportService, RisDbContext context)
        {
            this.scientistFacultyReportService = scientistFacultyReportService;
            this.context = context;
        }

        /// <summary>
        /// Every active organisation, by name.
        /// </summary>
        public IEnumerable<ScientistFacultyReportDto> ExportAll()
        {
            var rows = new List<ScientistFacultyReportDto>();
            var number = 0;
            var filter = new ScientistReportFilterDto { ScientistReportOrderEnum = ScientistReportOrderEnum.OrganizationName };
            foreach (var organization in scientistFacultyReportService.GetScientistFacultyReport(context, filter))
            {
                // Pre-increment numbers the first organisation 1 and the next 2. Units keep
                // whatever OrderNumber the service gave them.
                organization.OrderNumber = ++number;
                organization.BoldExcelField = true;
                AddWithUnits(organization, rows);
            }

            return rows;
        }

        private static void AddWithUnits(ScientistFacultyReportDto row, List<ScientistFacultyReportDto> rows)
        {
            rows.Add(row);
            foreach (var unit in row.OrganizationFaculties)
            {
                AddWithUnits(unit, rows);
            }
        }
    }
}
