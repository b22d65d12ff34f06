/*
 * Serves the evaluation report API: filtered listing, reading one report, creating it, editing its
 * basic data and indexes, moving it between states, deleting it and exporting to Excel. Every
 * action checks access through PermissionVerificator and writes an ActionWorkflow audit entry.
 * Access is checked either as an internal permission or as authorization on the report's
 * organization lot. Listing and export add organization data from the lot's commit in
 * ActualWithModification or Submitted state. Public users only see reports on lots they are
 * authorized for. Status moves form a small state machine across Draft, Submitted, InProgress,
 * Published and InterruptedProcessing.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.EvaluationModule.Dtos;
using LanriZa.EvaluationModule.Enums;
using LanriZa.EvaluationModule.Models;
using LanriZa.EvaluationModule.Nomenclatures.Models;
using LanriZa.Infrastructure.DocumentTemplate;
using LanriZa.Infrastructure.ExcelProcessor;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.Portal.Models;
using OrganizationState = AbInfrastructure.Register.CommitState;

namespace LanriZa.EvaluationModule
{
    [RoutePrefix("api/evaluationReport")]
    public class EvaluationReportController : ApiController
    {
        private readonly RisDbContext context;
        private readonly UserContext userContext;
        /// <summary>
        /// A separate store, read only in GetFiltered to attach public user records by
        /// PublicUserId.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly EvaluationReportService service;
        private readonly LotUserService lotUserService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly IExcelProcessor excelProcessor;
        private readonly ActionWorkflowService actionWorkflowService;

        public EvaluationReportController(RisDbContext context, UserContext userContext, EmsDbContext emsContext, EvaluationReportService service, LotUserService lotUserService, PermissionVerificator permissionVerificator, IExcelProcessor excelProcessor, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.userContext = userContext;
            this.emsContext = emsContext;
            this.service = service;
            this.lotUserService = lotUserService;
            this.permissionVerificator = permissionVerificator;
            this.excelProcessor = excelProcessor;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("filtered")]
        [HttpPost]
        public IHttpActionResult GetFiltered(EvaluationReportFilterDto filter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var actWorkflow = new ActionWorkflow { Note = "EvaluationReport:GetFiltered: Преглед на оценки" };
            actionWorkflowService.Create(actWorkflow);

            var items = service.GetFiltered(filter);

            // The lot filter is added to the query before paging, so both the returned page and
            // TotalItemsCount count only reports this public user may see.
            if (userContext.IsPublicUser)
            {
                var authLotIds = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));

                items = items.Where(e => authLotIds.Contains(e.Basic.OrganizationLotId));
            }

            // With Offset 20 and Limit 10 this returns filtered reports 21 to 30 in the order
            // GetFiltered gives.
            var resultItems = items.Skip(filter.Offset).Take(filter.Limit).ToList();

            for (var i = 0; i < resultItems.Count; i++)
            {
                var report = resultItems[i];

                // Single throws unless the lot has exactly one commit in ActualWithModification or
                // Submitted state. This runs one query per report on the page and fills only the
                // organization name.
                var res = context.OrganizationCommits.Where(e => e.LotId == report.Basic.OrganizationLotId && (e.State == OrganizationState.ActualWithModification || e.State == OrganizationState.Submitted)).Select(e => e.OrganizationBasicPart.Entity).Single();

                report.Basic.Organization = new EvaluationOrganizationDto
                {
                    Name = res.Name
                };
            }

            // All users for the page are loaded in one query over distinct ids, then matched in
            // memory below.
            var userIds = resultItems.Select(e => e.PublicUserId).Distinct().ToList();
            var publicUsers = emsContext.Users.Where(e => userIds.Contains(e.Id)).ToList();

            foreach (var item in resultItems)
            {
                // Stays null when the user store has no record with that id.
                item.PublicUser = publicUsers.SingleOrDefault(e => e.Id == item.PublicUserId);
            }
            
            // Count runs a second query over the filtered but unpaged set, so the client gets the
            // full total alongside one page.
            return Ok(new { Items = resultItems, TotalItemsCount = items.Count() });
        }

        [Route("{id}")]
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            // The report is loaded first because the lot to authorize against comes from the
            // report itself.
            var report = service.GetById(id);
            
            permissionVerificator.Verify("registerRnd#read", report.Basic.OrganizationLotId, typeof(OrganizationLot));
            var actWorkflow = new ActionWorkflow { Note = $"EvaluationReport:Get: Преглед на оценка с id: {id}" };
            actionWorkflowService.Create(actWorkflow);
            return Ok(report);
        }

        [Route("")]
        [HttpPost]
        public IHttpActionResult Post(EvaluationReportBasic model)
        {
            using (var transaction = context.BeginTransaction())
            {
                var report = service.Add(model, userContext.UserId);

                // Authorization is checked after the insert but inside the transaction. If it
                // throws, Commit is never reached and the transaction is disposed uncommitted.
                permissionVerificator.VerifyAuthorizedUser(report.Basic.OrganizationLotId, typeof(OrganizationLot));
                var actWorkflow = new ActionWorkflow { Note = "EvaluationReport:Post: Създаване на нова оценка" };
                actionWorkflowService.Create(actWorkflow);
                transaction.Commit();

                return Ok(report);
            }
        }

        [Route("basic")]
        [HttpPut]
        public IHttpActionResult Put(EvaluationReportBasic model)
        {
            var existingReport = service.GetById(model.Id);
            // Both the stored lot and the requested lot are checked, so a report cannot be moved
            // out of or into a lot the user is not authorized for.
            permissionVerificator.VerifyAuthorizedUser(existingReport.Basic.OrganizationLotId, typeof(OrganizationLot));
            permissionVerificator.VerifyAuthorizedUser(model.OrganizationLotId, typeof(OrganizationLot));
            var actWorkflow = new ActionWorkflow { Note = "EvaluationReport:Put(basic): Поправка на основна информация на оценка" };
            actionWorkflowService.Create(actWorkflow);
            service.UpdateBasic(model);
            context.SaveChanges();

            // Reloaded after saving so the response reflects the stored state.
            var report = service.GetById(model.Id);
            
            return Ok(report);
        }

        [Route("indexes")]
        [HttpPut]
        public IHttpActionResult Put(List<EvaluationIndex> indexes)
        {
            // Every distinct report referenced by the list is authorized, not just the first,
            // because one request may carry indexes of several reports.
            var reportIds = indexes.Select(e => e.EvaluationReportId).Distinct().ToList();

            foreach (var indexReportId in reportIds)
            {
                var indexReport = service.GetById(indexReportId);

                permissionVerificator.VerifyAuthorizedUser(indexReport.Basic.OrganizationLotId, typeof(OrganizationLot));
            }

            service.UpdateIndexes(indexes);

            // The response carries only the report of the first index in the list.
            var reportId = indexes[0].EvaluationReportId;

            var report = service.GetById(reportId);
            
            var actWorkflow = new ActionWorkflow { Note = "EvaluationReport:Put(indexes): Поправка на индекси на оценка" };
            actionWorkflowService.Create(actWorkflow);

            context.SaveChanges();

            return Ok(report);
        }

        [Route("setNextStatus/{id}")]
        [HttpPut]
        public IHttpActionResult NextStatus(int id)
        {
            var report = service.GetById(id);

            // Lot-authorized users may advance their own Draft or InterruptedProcessing reports.
            // Any other state requires the internal registerRnd#edit permission.
            if (report.State == EvaluationReportState.Draft || report.State == EvaluationReportState.InterruptedProcessing)
                permissionVerificator.VerifyAuthorizedUser(report.Basic.OrganizationLotId, typeof(OrganizationLot));
            else
                permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var actWorkflow = new ActionWorkflow { Note = $"EvaluationReport:NextStatus: Промяна към следващ статус на оценка с id: {id}" };
            actionWorkflowService.Create(actWorkflow);
            // Forward path is Draft to Submitted to InProgress to Published. InterruptedProcessing
            // and Published stay as they are, yet the audit entry and SaveChanges still run.
            switch (report.State)
            {
                case EvaluationReportState.Draft:
                    report.State = EvaluationReportState.Submitted;
                    break;
                case EvaluationReportState.Submitted:
                    report.State = EvaluationReportState.InProgress;
                    break;
                case EvaluationReportState.InProgress:
                    report.State = EvaluationReportState.Published;
                    break;
                case EvaluationReportState.InterruptedProcessing:
                    break;
            }
            
            context.SaveChanges();

            return Ok(report);
        }

        [Route("setPreviousStatus/{id}")]
        [HttpPut]
        public IHttpActionResult PreviousStatus(int id, EvaluationReportDto model)
        {
            var report = service.GetById(id);

            // Lot-authorized users may step back from Draft, Submitted or InterruptedProcessing.
            // Stepping back from InProgress or Published needs registerRnd#edit.
            if (report.State == EvaluationReportState.Draft || report.State == EvaluationReportState.Submitted ||
                report.State == EvaluationReportState.InterruptedProcessing)
                permissionVerificator.VerifyAuthorizedUser(report.Basic.OrganizationLotId, typeof(OrganizationLot));
            else
                permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var actWorkflow = new ActionWorkflow { Note = $"EvaluationReport:PreviousState: Промяна към преден статус на оценка с id: {id}" };
            actionWorkflowService.Create(actWorkflow);
            // Draft stays Draft, and InterruptedProcessing returns to Draft. Only stepping back
            // from InProgress records a note.
            switch (report.State)
            {
                case EvaluationReportState.Draft:
                case EvaluationReportState.Submitted:
                    report.State = EvaluationReportState.Draft;
                    break;
                case EvaluationReportState.Published:
                    report.State = EvaluationReportState.InProgress;
                    break;
                case EvaluationReportState.InProgress:
                    // Copies the request note as is, so a null note clears any note already on the
                    // report.
                    report.Note = model.Note != null ? model.Note : null;
                    report.State = EvaluationReportState.InterruptedProcessing;
                    break;
                case EvaluationReportState.InterruptedProcessing:
                    report.State = EvaluationReportState.Draft;
                    break;
            }
            
            context.SaveChanges();

            return Ok(report);
        }

        [Route("{id}")]
        [HttpDelete]
        public void Delete(int id)
        {
            var report = service.GetById(id);

            // Same access rule as NextStatus: lot authorization for Draft or
            // InterruptedProcessing, registerRnd#edit otherwise.
            if (report.State == EvaluationReportState.Draft || report.State == EvaluationReportState.InterruptedProcessing)
                permissionVerificator.VerifyAuthorizedUser(report.Basic.OrganizationLotId, typeof(OrganizationLot));
            else
                permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var actWorkflow = new ActionWorkflow { Note = $"EvaluationReport:Delete: Изтриване на оценка" };
            actionWorkflowService.Create(actWorkflow);
            // Indexes
            context.EvaluationIndexes.RemoveRange(context.EvaluationIndexes.Where(e => e.EvaluationReportId == report.Id).ToList());

            // The index removals and the report removal are persisted together by the single
            // SaveChanges below.
            context.EvaluationReports.Remove(report);

            context.SaveChanges();
        }

        [HttpPost]
        [Route("Export")]
        public IHttpActionResult Export(EvaluationReportFilterDto filter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var chg = new ActionWorkflow { Note = "EvaluationReport:Export: Експортиране на оценки" };
            actionWorkflowService.Create(chg);
            // A missing body exports every report the default filter returns.
            if (filter == null )
                filter = new EvaluationReportFilterDto();

            // Export ignores paging: with Limit at int.MaxValue and Offset 0, Take and Skip keep
            // every filtered report.
            filter.Limit = int.MaxValue;
            filter.Offset = 0;

            // Indexes and their types are loaded in the same query, so the export and the sort
            // below have them in memory.
            var resultItems = service.GetFiltered(filter).Include(e => e.Indexes).Include(e => e.Indexes.Select(t => t.Type)).Take(filter.Limit).Skip(filter.Offset).ToList();
            // The export reads each report's indexes by position: in key order, as they were created.
            resultItems.ForEach(e => e.Indexes.Sort((a, b) => a.Id.CompareTo(b.Id)));

            // Unlike GetFiltered, the public lot filter is applied in memory after all filtered
            // reports are loaded.
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));

                resultItems = resultItems.Where(e => ids.Contains(e.Basic.OrganizationLotId)).ToList();
            }

            foreach (var item in resultItems)
            {
                // Single again requires exactly one commit in ActualWithModification or Submitted
                // state per lot. The includes bring in the organization type and financing data
                // for the export.
                var res = context.OrganizationCommits
                    .Include(e => e.OrganizationBasicPart)
                    .Include(e => e.OrganizationBasicPart.Entity)
                    .Include(e => e.OrganizationBasicPart.Entity.OrganizationType)
                    .Include(e => e.OrganizationFinancingInformationPart)
                    .Include(e => e.OrganizationFinancingInformationPart.Entity)
                    .Where(e => e.LotId == item.Basic.OrganizationLotId && (e.State == OrganizationState.ActualWithModification || e.State == OrganizationState.Submitted))
                    .Single();

                // Id is the lot id, not an organization row id.
                item.Basic.Organization = new EvaluationOrganizationDto
                {
                    Id = res.LotId,
                    Name = res?.OrganizationBasicPart?.Entity?.Name,
                    Type = res?.OrganizationBasicPart?.Entity.OrganizationType
                };
            }

            var responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            // The delegate runs when the response body is written, after Export has returned. It
            // uses the captured context and resultItems, and disposing outputStream ends the
            // response.
            responseMsg.Content = new PushStreamContent(async (outputStream, httpContent, transportContext) =>
            {
                using (outputStream)
                {
                    var areas = context.Set<ResearchArea>().ToList();

                    // Single requires exactly one document template with the alias
                    // EvaluationTemplate.
                    var template = context.DocumentTemplates.Single(e => e.Alias == "EvaluationTemplate");
                    await excelProcessor.EvaluationsExport(template.Template, resultItems, areas).CopyToAsync(outputStream);

                    responseMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
                }
            });

            // Inline disposition with no file name.
            responseMsg.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");

            return ResponseMessage(responseMsg);
        }
    }
}
