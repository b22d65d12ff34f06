/*
 * Serves the report endpoints under api/Report, each following the same order of steps. Every
 * action first calls VerifyIfInternalUser with the "registerRnd#read" key, then records an
 * ActionWorkflow audit entry, then usually narrows the filter to the organization lots linked to a
 * public user, and finally calls a report service. View actions return the service result as the
 * response body. Export actions build that same result first and then stream it into an Excel
 * workbook through IExcelProcessor. The shared RisDbContext serves both the lot lookups in
 * OrganizationLotUsers and, through the services that take it, the report queries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.ExcelProcessor;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.OrganizationModule.Models;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using LanriZa.Reports.Helpers;
using LanriZa.Reports.Services;

namespace LanriZa.Reports.Controllers
{
    [RoutePrefix("api/Report")]
    public partial class ReportController : ApiController
    {
        /// <summary>
        /// Runs the permission check that opens every action in this controller.
        /// </summary>
        private readonly PermissionVerificator permissionVerificator;
        private readonly ScientistReportService scientistReportService;
        private readonly ScientistFacultyReportService scientistFacultyReportService;
        private readonly ScientistExperienceReportService scientistExperienceReportService;
        private readonly ScientistPreviewFacultyReportService scientistPreviewFacultyReportService;
        private readonly ScientistPreviewFacultyResearchAreaReportService scientistPreviewFacultyResearchAreaReportService;
        private readonly PublicationReportService publicationReportService;
        private readonly ScientistAcademicTitleReportService scientistAcademicTitleReportService;
        private readonly ExcelProcessorReport processorReport;
        /// <summary>
        /// Context used both for the lot lookups in this controller and as the data source handed
        /// to most report services.
        /// </summary>
        private readonly RisDbContext context;
        private readonly DomainValidator validator;
        /// <summary>
        /// Supplies IsPublicUser and UserId, which decide whether a filter is narrowed to the
        /// caller's organization lots.
        /// </summary>
        private readonly UserContext userContext;
        private readonly ScientistPublicationResearchAreaReportService
            scientistPublicationResearchAreaReportService;

        private readonly ScientistAcademicTitleResearchAreaReportService
            scientistAcademicTitleResearchAreaReportService;


        /// <summary>
        /// Records one audit entry per request before the report is computed.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;

        /// <summary>
        /// Writes the computed report rows into the response stream for the export actions.
        /// </summary>
        private readonly IExcelProcessor excelProcessor;

        /// <summary>
        /// All dependencies are injected and stored unchanged; the assignments below are not in
        /// parameter order, so check the field name when adding a new one.
        /// </summary>
        public ReportController(PermissionVerificator permissionVerificator,
                                ScientistReportService scientistReportService,
                                ScientistFacultyReportService scientistFacultyReportService,
                                ScientistExperienceReportService scientistExperienceReportService,
                                ScientistPreviewFacultyReportService scientistPreviewFacultyReportService,
                                ScientistPreviewFacultyResearchAreaReportService
                                    scientistPreviewFacultyResearchAreaReportService,
                                ScientistAcademicTitleReportService scientistAcademicTitleReportService,
                                PublicationReportService publicationReportService,
                                ScientistPublicationResearchAreaReportService
                                    scientistPublicationResearchAreaReportService,
                                ScientistAcademicTitleResearchAreaReportService
                                    scientistAcademicTitleResearchAreaReportService,
                                ExcelProcessorReport processorReport,
                                RisDbContext context,
                                DomainValidator validator,
                                UserContext userContext,
                                ActionWorkflowService actionWorkflowService,
                                IExcelProcessor excelProcessor
        )
        {
            this.permissionVerificator = permissionVerificator;
            this.scientistReportService = scientistReportService;
            this.scientistFacultyReportService = scientistFacultyReportService;
            this.scientistExperienceReportService = scientistExperienceReportService;
            this.scientistPreviewFacultyReportService = scientistPreviewFacultyReportService;
            this.scientistPreviewFacultyResearchAreaReportService = scientistPreviewFacultyResearchAreaReportService;
            this.publicationReportService = publicationReportService;
            this.processorReport = processorReport;
            this.context = context;
            this.validator = validator;
            this.userContext = userContext;
            this.actionWorkflowService = actionWorkflowService;
            this.excelProcessor = excelProcessor;
            this.scientistAcademicTitleReportService = scientistAcademicTitleReportService;
            this.scientistPublicationResearchAreaReportService = scientistPublicationResearchAreaReportService;
            this.scientistAcademicTitleResearchAreaReportService = scientistAcademicTitleResearchAreaReportService;
        }

        [Route("Scientist")]
        [HttpPost]
        public IHttpActionResult GetScientistReport(ScientistReportFilterDto filter)
        {
            // The permission check comes before the audit record and any database work, so the
            // request goes no further until it has run.
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistReport: Преглед на справкa за учени"
            };

            // The audit entry is created before the report query, so it is recorded even when the
            // query later fails.
            actionWorkflowService.Create(workflow);

            // For a public user, the lot list sent by the client is overwritten, not merged, with
            // every lot the user is linked to; a user linked to lots 3 and 7 always gets [3, 7],
            // whatever the request held. An unlinked public user gets an empty list, and the
            // service decides what that means. Internal users keep the filter exactly as sent.
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }


            // The service result is returned as a 200 body with no further shaping.
            return Ok(this.scientistReportService.GetScientistReport(this.context, filter));
        }

        [Route("ScientistFaculty")]
        [HttpPost]
        public IHttpActionResult GetScientistFacultyReport(ScientistReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistFacultyReport: Преглед на справкa за учени - йерархична"
            };

            actionWorkflowService.Create(workflow);

            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }

            // Uses the same lot narrowing as the flat scientist report but returns the
            // hierarchical service result.
            return Ok(this.scientistFacultyReportService.GetScientistFacultyReport(this.context, filter));
        }

        [Route("Publication")]
        [HttpPost]
        public IHttpActionResult GetPublicationReport(PublicationReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetPublicationReport: Преглед на справкa за публикации"
            };

            actionWorkflowService.Create(workflow);

            // This filter carries a single OrganizationLotId rather than a list, so the helper
            // checks the requested lot instead of replacing it.
            RestrictToUserOrganizationLot(filter);

            // With no lot, either never sent or cleared by the helper for a public user not linked
            // to it, the response is a 200 with a null body and no query runs. For example, a
            // public user linked only to lot 3 who asks for lot 5 gets null.
            if (filter.OrganizationLotId.HasValue)
                return Ok(this.publicationReportService.GetPublicationByOrganizationReport(this.context, filter));
            return Ok<object>(null);
        }


        [Route("ScientistPublicationResearchArea")]
        [HttpPost]
        public IHttpActionResult GetScientistPublicationResearchAreaReport(
            ScientistPublicationResearchAreaReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetPublicationReport: Преглед на справкa за брой публикации по ПН"
            };

            actionWorkflowService.Create(workflow);
            // This service takes only the filter, not the shared context, and the filter is passed
            // on as received.
            return Ok(scientistPublicationResearchAreaReportService.GetScientistPublicationResearchAreaReport(filter));
        }

        [Route("ScientistExperience")]
        [HttpPost]
        public IHttpActionResult GetScientistExperienceReport(ScientistExperienceReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistExperienceReport: Преглед на справка дата на сключване на договор"
            };

            actionWorkflowService.Create(workflow);
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }

            // Returns the service result after the same public-user lot narrowing used by the
            // scientist reports.
            return Ok(scientistExperienceReportService.GetScientistExperienceReport(context, filter));
        }

        [Route("ScientistPreviewFaculty")]
        [HttpPost]
        public IHttpActionResult GetScientistPreviewFacultyReport(ScientistPreviewFacultyFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistPreviewFacultyReport: Преглед на справка учени по факултети"
            };

            actionWorkflowService.Create(workflow);
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }

            // Returns the faculty preview result after the lot narrowing above.
            return Ok(scientistPreviewFacultyReportService.GetScientistPreviewFacultyReport(context, filter));
        }

        [Route("ScientistPreviewFacultyResearchArea")]
        [HttpPost]
        public IHttpActionResult GetScientistPreviewFacultyResearchAreaReport(
            ScientistPreviewFacultyResearchAreaFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistPreviewFacultyReport: Преглед на справка учени по факултети с професионално направление"
            };

            actionWorkflowService.Create(workflow);
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }

            // Without a PartType the service is never called. The response is one DTO with only
            // OrganizationName set to a message that points the user to the Excel export. The lot
            // narrowing above has already run by then but has no effect on this response.
            if (filter.PartType is null) return Ok(new
                List<ScientistPreviewFacultyResearchAreaReportDto>(){new ScientistPreviewFacultyResearchAreaReportDto()
                {
                OrganizationName = "Справката е генерирана. За преглед на справката, моля използвайте функционалността за експортиране в ексел."}});
            return Ok(
                scientistPreviewFacultyResearchAreaReportService.GetScientistPreviewFacultyResearchAreaReport(context,
                    filter));
        }

        [Route("ScientistAcademicTitle")]
        [HttpPost]
        public IHttpActionResult GetScientistAcademicTitleReport(ScientistAcademicTitleReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistAcademicTitleReport: Преглед на справка за учени - йерархична (МОН)"
            };

            actionWorkflowService.Create(workflow);
            // A missing body becomes an empty filter, so the lot assignment and the service call
            // always receive an object.
            if (filter == null) filter = new ScientistAcademicTitleReportFilterDto();
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }

            return Ok(this.scientistAcademicTitleReportService.GetScientistAcademicTitleReport(this.context, filter));
        }

        [Route("ScientistAcademicTitleResearchArea")]
        [HttpPost]
        public IHttpActionResult GetScientistAcademicTitleResearchAreaReport(
            ScientistAcademicTitleResearchAreaReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:GetScientistAcademicTitleReport: Преглед на справка за учени с ПН - йерархична (МОН)"
            };

            actionWorkflowService.Create(workflow);
            // As in the academic title report, a null filter is replaced with an empty one before
            // it is used.
            if (filter == null) filter = new ScientistAcademicTitleResearchAreaReportFilterDto();
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(t => t.LotId)
                                                   .ToList();
            }

            // The part types, AcademicRank and AcademicDegree, are fixed here rather than read
            // from the filter, so the client cannot change which parts this report covers.
            return Ok(
                this.scientistAcademicTitleResearchAreaReportService.GetScientistAcademicTitleResearchAreaReport(
                    this.context, filter, new List<PartSearchReportTypeEnum>()
                    {
                        PartSearchReportTypeEnum.AcademicRank, PartSearchReportTypeEnum.AcademicDegree
                    }));
        }

        [Route(nameof(ScientistExport))]
        [HttpPost]
        public IHttpActionResult ScientistExport(ScientistReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var workflow = new ActionWorkflow
            {
                Note = "Report:ScientistExport: Експорт на справка за учени"
            };

            actionWorkflowService.Create(workflow);
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(e => e.LotId)
                                                   .ToList();
            }


            // The report is computed before the response is built, so a failing query throws here
            // and no stream has been started. The PushStreamContent callback only runs when the
            // content is written, and it writes the rows already captured in result.
            var result = this.scientistReportService.GetScientistReport(this.context, filter);
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new PushStreamContent((stream, content, transportContext) => excelProcessor.ExportScientistReport(result, stream))
            };
            // The content type, the inline disposition and the Reports.xlsx file name are set the
            // same way in every export action.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            response.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(response);
        }

        [Route(nameof(PublicationExport))]
        [HttpPost]
        public IHttpActionResult PublicationExport(PublicationReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var workflow = new ActionWorkflow
            {
                Note = "Report:PublicationExport: Експорт на справка за публикации"
            };

            actionWorkflowService.Create(workflow);

            // A public user's requested lot is checked the same way as in GetPublicationReport.
            RestrictToUserOrganizationLot(filter);

            // Unlike the view action, which returns null here, exporting without a lot goes to
            // ThrowErrorMessage with Export_CannotExportPublicationWithoutOrganization.
            if (!filter.OrganizationLotId.HasValue)
                validator.ThrowErrorMessage(SystemErrorCode.Export_CannotExportPublicationWithoutOrganization);

            // The query runs before streaming starts, so errors surface before any Excel bytes are
            // sent.
            var result = this.publicationReportService.GetPublicationByOrganizationReport(this.context, filter);

            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new PushStreamContent((stream, content, transportContext) =>
                    excelProcessor.ExportPublicationReport(result, stream))
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            response.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(response);
        }

        [Route(nameof(ScientistPublicationResearchAreaExport))]
        [HttpPost]
        public IHttpActionResult ScientistPublicationResearchAreaExport(
            ScientistPublicationResearchAreaReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "Report:PublicationExport: Експорт на справкa за брой публикации по ПН"
            };

            actionWorkflowService.Create(workflow);

            // The filter is passed unchanged, with no lot narrowing, to the same service the view
            // action uses.
            var result = scientistPublicationResearchAreaReportService.GetScientistPublicationResearchAreaReport(
                filter);

            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new PushStreamContent((stream, content, transportContext) =>
                    excelProcessor.ExportScientistPublicationResearchAreaReport(result, stream))
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            response.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(response);
        }

        [Route(nameof(ScientistFacultyExport))]
        [HttpPost]
        public IHttpActionResult ScientistFacultyExport(ScientistReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var workflow = new ActionWorkflow
            {
                Note = "Report:ScientistFacultyExport: Експорт на справка за учени - йерархична"
            };

            actionWorkflowService.Create(workflow);
            if (userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId)
                                                   .Select(e => e.LotId)
                                                   .ToList();
            }
            // Only top-level organizations with at least one scientist are kept. ToList makes the
            // result a mutable list, because the loop below inserts the nested rows into it.
            var result = scientistFacultyReportService.GetScientistFacultyReport(this.context, filter).Where(e => e.ScientistCount > 0).ToList();
            // Numbers the top-level rows from the end backwards, so in list order they get 1..n.
            // With top entries A, B and C, C gets 3, B gets 2 and A gets 1.
            var orderNumber = result.Count;
            // Enumerable.Reverse buffers the list before yielding, so inserting into result inside
            // the loop does not disturb the enumeration. Working from the last entry to the first
            // also means that rows inserted after a later entry never shift the positions of the
            // earlier entries still waiting to be processed.
            foreach (var mainOrganization in result.AsEnumerable().Reverse())
            {
                mainOrganization.OrderNumber = orderNumber;
                // Only top-level rows get an OrderNumber and bold formatting here; inserted child
                // rows keep whatever values the service gave them.
                mainOrganization.BoldExcelField = true;
                // Every child and grandchild is inserted at this same position, just after its top
                // entry. Because they are visited in reverse, each insert pushes the earlier ones
                // down, so the final order matches the original order.
                var index = result.IndexOf(mainOrganization) + 1;
                foreach (var childOrganization in mainOrganization.OrganizationFaculties.AsEnumerable().Reverse())
                {
                    // Grandchildren are inserted before their parent at the same index, which
                    // leaves each child directly followed by its own grandchildren. Trace for top
                    // T with children X (x1, x2) and Y (y1): [T,y1], [T,Y,y1], [T,x2,Y,y1],
                    // [T,x1,x2,Y,y1], [T,X,x1,x2,Y,y1].
                    foreach (var childOfChildOrganization in childOrganization.OrganizationFaculties.AsEnumerable()
                                                                              .Reverse())
                    {
                       result.Insert(index, childOfChildOrganization);
                        // Removing each row from its nested collection leaves it only in the flat
                        // list, so the exporter sees it once. Removing inside the loop works only
                        // because Reverse iterates a buffered copy. Any nesting below a grandchild
                        // stays in that grandchild's OrganizationFaculties.
                        childOrganization.OrganizationFaculties.Remove(childOfChildOrganization);
                    }
                   result.Insert(index, childOrganization);
                    mainOrganization.OrganizationFaculties.Remove(childOrganization);
                }
                orderNumber--;
            }

            // The flattened list is captured by the stream callback, so the exporter receives rows
            // in display order, with top-level rows marked bold.
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new PushStreamContent((stream, content, transportContext) =>
                    excelProcessor.ExportScientistFacultyReport(result, stream))
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            response.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(response);
        }

        /// <summary>
        /// Clears the requested lot when a public user is not linked to it. It does nothing for a
        /// null filter, for an internal user, or when no lot was requested. A public user linked to
        /// lot 3 who asks for lot 3 keeps it; asking for lot 5 leaves OrganizationLotId null.
        /// </summary>
        private void RestrictToUserOrganizationLot(PublicationReportFilterDto filter)
        {
            if (filter == null || !userContext.IsPublicUser || !filter.OrganizationLotId.HasValue)
                return;

            // The value is copied to a local before the query lambda uses it.
            var lotId = filter.OrganizationLotId.Value;
            // The link must match both the current user and this exact lot; a link to any other
            // lot does not count.
            if (!context.OrganizationLotUsers.Any(t => t.UserId == userContext.UserId && t.LotId == lotId))
                filter.OrganizationLotId = null;
        }
    }
}
