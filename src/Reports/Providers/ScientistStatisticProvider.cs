using System.Collections.Generic;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Services;

namespace LanriZa.Reports.Providers
{
    /// <summary>
    /// The report by academic title (ScientistAcademicTitleReportService) for every organisation and
    /// its faculties, in the layout of the academic title export: each organisation numbered and
    /// bold, its faculties after it.
    /// </summary>
    public class ScientistStatisticProvider
    {
        private readonly ScientistAcademicTitleReportService scientistAcademicTitleReportService;
        private readonly RisDbContext context;

        public ScientistStatisticProvider(ScientistAcademicTitleReportService scientistAcademicTitleReportService, RisDbContext context)
        {
            this.scientistAcademicTitleReportService = scientistAcademicTitleReportService;
            this.context = context;
        }

        public IEnumerable<ScientistFacultyReportDto> ExportForAllFacultites()
        {
            var rows = new List<ScientistFacultyReportDto>();
            var number = 0;
            foreach (var organization in scientistAcademicTitleReportService.GetScientistAcademicTitleReport(context, new ScientistAcademicTitleReportFilterDto()))
            {
                var row = ScientistFacultyReportService.Row(organization);
                row.OrderNumber = ++number;
                row.BoldExcelField = true;
                rows.Add(row);
                rows.AddRange(organization.Faculties.ConvertAll<ScientistFacultyReportDto>(ScientistFacultyReportService.Row));
            }

            return rows;
        }
    }
}
