/*
 * Part of ReportController. It provides the report providers and services as expression-bodied
 * properties, so each access builds a new instance over the controller's services and context.
 * FilterResults narrows the research-area report to the rows that have any application of the
 * requested fund type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Providers;
using LanriZa.Reports.Services;
using LanriZa.Reports.Services.Implementations;

namespace LanriZa.Reports.Controllers
{
    /// <summary>
    /// The report providers of the statistics downloads, made over the services the controller is
    /// given.
    /// </summary>
    public partial class ReportController : ApiController
    {
        /// <summary>
        /// Reading this property twice gives two separate providers, so no state is shared between
        /// calls.
        /// </summary>
        private FacultyStatusReportProvider facultyStatusReportProvider => new FacultyStatusReportProvider(scientistFacultyReportService, context);

        private ScientistStatisticProvider scientistStatisticProvider => new ScientistStatisticProvider(scientistAcademicTitleReportService, context);

        private ScientistFileProvider scientistFileProvider => new ScientistFileProvider();

        private ScientistPreviewReportService scientistPreviewReportService => new ScientistPreviewReportService(context, scientistPreviewFacultyReportService);

        /// <summary>
        /// The research areas with applications to the filter's fund in the year.
        /// </summary>
        private static ICollection<ScientistPreviewFacultyResearchAreaReportDto> FilterResults(ScientistPreviewFacultyResearchAreaFilterDto filter,
            ICollection<ScientistPreviewFacultyResearchAreaReportDto> reportList)
        {
            // A row is kept when the in-progress, rejected and finished counts for the chosen fund
            // add up to more than zero. For example, under Snf the counts 0, 1 and 0 sum to 1, so
            // the row is kept. Any other AppType keeps every row.
            return reportList.Where(e =>
            {
                switch (filter.AppType)
                {
                    case AppType.Common: return e.InProgressCommonAppByYear + e.RejectedCommonAppByYear + e.FinishedCommonAppByYear > 0;
                    case AppType.Snf: return e.InProgressSnfAppByYear + e.RejectedSnfAppByYear + e.FinishedSnfAppByYear > 0;
                    case AppType.Rg: return e.InProgressRgAppByYear + e.RejectedRgAppByYear + e.FinishedRgAppByYear > 0;
                    case AppType.Infrastructure: return e.InProgressInfrastructureAppByYear + e.RejectedInfrastructureAppByYear + e.FinishedInfrastructureAppByYear > 0;
                    default: return true;
                }
            }).ToList();
        }
    }
}
