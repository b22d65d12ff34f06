/*
 * Web API endpoints under api/ReportAdmin return the open-data organization report, either as JSON
 * or as a streamed CSV download. Both actions run the same steps in the same order: check
 * internal-user read permission, record an action-workflow note, reject public users through the
 * validator, then pass the filter to OpenDataReportService. The JSON action returns the service's
 * row list directly. The export action defers both the query and the CSV building until the
 * response body is written.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ReportsAdmin.Dtos;
using LanriZa.ReportsAdmin.Services;

namespace LanriZa.ReportsAdmin.Controllers
{
    [RoutePrefix("api/ReportAdmin")]
    public class ReportAdminController : ApiController
    {
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly DomainValidator validator;
        private readonly OpenDataReportService openDataReportService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ReportAdminController(UserContext userContext,
                             DomainValidator validator,
                             PermissionVerificator permissionVerificator,
                             OpenDataReportService openDataReportService,
                             ActionWorkflowService actionWorkflowService
        )
        {
            this.userContext = userContext;
            this.validator = validator;
            this.permissionVerificator = permissionVerificator;
            this.openDataReportService = openDataReportService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("OpenData")]
        [HttpPost]
        public IHttpActionResult GetOpenDataReport(OpenDataReportFilterDto filter)
        {
            // The permission check, workflow note and public-user check are repeated in the export
            // action, so a change to access rules must be made in both places.
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var actionWorkflow = new ActionWorkflow { Note = $"ReportAdmin:GetOpenDataReport: Преглед на справки админ" };
            actionWorkflowService.Create(actionWorkflow);
            if (userContext.IsPublicUser)
            {
                this.validator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
            // The filter must not be null, because the service calls GetExpression on it directly.
            return Ok(openDataReportService.GetOpenDataReport(filter));
        }

        [Route("OpenDataExport")]
        [HttpPost]
        public IHttpActionResult OpenDataReportExport(OpenDataReportFilterDto filter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var actionWorkflow = new ActionWorkflow { Note = $"ReportAdmin:OpenDataReportExport: Експорт на справки админ" };
            actionWorkflowService.Create(actionWorkflow);
            if (userContext.IsPublicUser)
            {
                this.validator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The lambda runs only when Web API writes the body, so the database query and the CSV
            // building happen after ResponseMessage has returned, not before.
            response.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                // Disposing the output stream is what ends the pushed response; without it the
                // client would keep waiting for more bytes.
                using (outputStream)
                {
                    var stream = openDataReportService.OpenDataCsvExport(openDataReportService.GetOpenDataReport(filter));
                    await stream.CopyToAsync(outputStream);
                }
            });
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
            // An inline disposition still carries the file name below, so a browser that saves the
            // body names it RndOpenData.csv.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            response.Content.Headers.ContentDisposition.FileName = "RndOpenData.csv";

            return ResponseMessage(response);
        }
    }
}
