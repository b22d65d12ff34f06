/*
 * API endpoints for indicator reports: paged filtered listing, fetching one report, getting a new
 * blank report, creating, updating, moving between Draft and Published, and deleting. Every action
 * first checks the caller as an internal user against a read or edit permission key and then
 * records an ActionWorkflow entry describing the action. Single-report reads and writes go through
 * IndicatorReportService. The listing and state changes use RisDbContext directly, and the
 * submitter of each listed report is looked up in the separate EMS user database.
 */
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.IndicatorsModule.Dtos;
using LanriZa.IndicatorsModule.Enums;
using LanriZa.IndicatorsModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;

namespace LanriZa.IndicatorsModule
{
    [RoutePrefix("api/indicatorReport")]
    public class IndicatorReportController : ApiController
    {
        private readonly RisDbContext context;
        private readonly UserContext userContext;
        private readonly EmsDbContext emsContext;
        private readonly IndicatorReportService indicatorService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;

        public IndicatorReportController(RisDbContext context, UserContext userContext, EmsDbContext emsContext, IndicatorReportService indicatorService, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.userContext = userContext;
            this.emsContext = emsContext;
            this.indicatorService = indicatorService;
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("filtered")]
        [HttpPost]
        public IHttpActionResult GetFiltered(IndicatorReportFilterDto filter)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            // An audit entry is stored for every call, including calls that go on to fail later in
            // the method.
            var aw = new ActionWorkflow() { Note = $"IndicatorReport:GetFiltered: Преглед на индикатори" };
            actionWorkflowService.Create(aw);
            //VALIDATION END

            if (filter == null)
            {
                // A missing body falls back to the defaults: no filters, offset 0, limit 20.
                filter = new IndicatorReportFilterDto();
            }

            var filterPredicate = filter.GetPredicate();
            var all = context.IndicatorReports.Where(filterPredicate)
                                          .OrderByDescending(e => e.SubmissionDate);

            // Paging runs on the newest-first order. For example, Offset 20 and Limit 20 return
            // the 21st to 40th newest matching reports.
            var result = all.Skip(filter.Offset)
                            .Take(filter.Limit)
                            .ToList();

            // Users live in a separate context, so they cannot be joined in the query; instead the
            // distinct user ids of this page are loaded in one query.
            var userIds = result.Select(e => e.UserId)
                                .Distinct()
                                .ToList();

            var users = emsContext.Users.Where(e => userIds.Contains(e.Id))
                                .ToList();
            foreach (var item in result)
            {
                // The result is null when the EMS user is not found, so User can be empty in the
                // response.
                item.User = users.SingleOrDefault(e => e.Id == item.UserId);
            }

            // Count runs a separate query over all matching rows, so Length is the unpaged total
            // the client needs for paging.
            return Ok(new { List = result, Length = all.Count() });
        }

        [Route("{id}")]
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:Get(id): Преглед на индикатор с id: {id}" };
            actionWorkflowService.Create(aw);
            //VALIDATION END
            
            var all = indicatorService.GetById(id);

            return Ok(all);
        }

        [Route("create")]
        [HttpGet]
        public IHttpActionResult Get()
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:Get(create): Започване на нов индикатор"};
            actionWorkflowService.Create(aw);
            //VALIDATION END

            var model = indicatorService.GetNewReport();

            return Ok(model);
        }

        [Route("")]
        [HttpPost]
        public IHttpActionResult Post(IndicatorReport model)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:Post: Създаване на нов индикатор" };
            actionWorkflowService.Create(aw);
            //VALIDATION END

            var res = indicatorService.Create(model, userContext.UserId);

            return Ok(res);
        }

        [Route("{id}")]
        [HttpPut]
        public IHttpActionResult Put(int id, IndicatorReport model)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:Update: Поправка на индикатор с id: {id}" };
            actionWorkflowService.Create(aw);
            //VALIDATION END

            var res = indicatorService.Update(id, model);

            return Ok(res);
        }

        [Route("setNextStatus/{id}")]
        [HttpPut]
        public IHttpActionResult NextStatus(int id)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:NextStatus: Промяна към следващ статус на индикатор с id: {id}" };
            actionWorkflowService.Create(aw);
            //VALIDATION END

            var indicator = indicatorService.GetById(id);
            // Only Draft moves forward to Published. Published and any other state stay unchanged,
            // but SaveChanges still runs.
            switch (indicator.State)
            {
                case IndicatorReportState.Draft:
                    indicator.State = IndicatorReportState.Published;
                    break;
                case IndicatorReportState.Published:
                    break;
                default:
                    break;
            }

            context.SaveChanges();

            return Ok(indicator);
        }

        [Route("setPreviousStatus/{id}")]
        [HttpPut]
        public IHttpActionResult PreviousStatus(int id)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:NextStatus: Промяна към преден статус на индикатор с id: {id}" };
            actionWorkflowService.Create(aw);
            //VALIDATION END

            var indicator = indicatorService.GetById(id);
            // Only Published goes back to Draft and is saved. Other states are returned unchanged
            // without saving.
            switch (indicator.State)
            {
                case IndicatorReportState.Draft:
                    break;
                case IndicatorReportState.Published:
                    indicator.State = IndicatorReportState.Draft;

                    context.SaveChanges();
                    return Ok(indicator);
                default:
                    break;
            }
            return Ok(indicator);
        }

        [HttpDelete]
        [Route("{id}")]
        public void Delete(int id)
        {
            //VALIDATION START
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            var aw = new ActionWorkflow() { Note = $"IndicatorReport:NextStatus: Изтриване на индикатор с id: {id}" };
            actionWorkflowService.Create(aw);
            //VALIDATION END

            var indicatorReport = indicatorService.GetById(id);

            context.Indicators.Where(e => e.IndicatorReportId == id).ToList().RemoveAll(e => true);
            // IndicatorReportConfiguration maps Indicators with cascade delete, so removing the
            // report removes its indicator rows in the database.
            context.IndicatorReports.Remove(indicatorReport);

            context.SaveChanges();
        }
    }
}
