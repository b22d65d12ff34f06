using System.Collections.Generic;
using LanriZa.Reports.Dtos;

namespace LanriZa.Reports.Services
{
    public partial class ScientistPreviewFacultyResearchAreaReportService
    {
        /// <summary>
        /// The report for the spreadsheet download, read through a context of its own. Without a
        /// part type there is nothing to list, so the result is empty.
        /// </summary>
        public ICollection<ScientistPreviewFacultyResearchAreaReportDto> GetReport(ScientistPreviewFacultyResearchAreaReportFilterDto filter)
        {
            if (filter?.PartType == null)
            {
                return new List<ScientistPreviewFacultyResearchAreaReportDto>();
            }

            using (var context = new RisDbContext())
            {
                return GetScientistPreviewFacultyResearchAreaReport(context, filter);
            }
        }
    }
}
