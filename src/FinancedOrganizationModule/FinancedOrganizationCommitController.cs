/*
 * Web API controller that serves single commits of financed-organization lots and a paged,
 * filtered list of them, and toggles one commit flag. Each read action checks a "registerRnd#read"
 * permission and writes an ActionWorkflow audit entry through ActionWorkflowService before
 * returning data. All queries and the flag update go through the injected RisDbContext, either
 * directly or through the commit set taken from it in the constructor.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Dtos;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;

namespace LanriZa.FinancedOrganizationModule
{
    /// <summary>
    /// контролер за регистър финансирани организации
    /// </summary>
    [RoutePrefix("api/FinancedOrganizationCommit")]
    [Authorize]
    public class FinancedOrganizationCommitController: ApiController
    {
        private readonly DbSet<FinancedOrganizationCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly EmsDbContext emsContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancedOrganizationCommitController(RisDbContext context, EmsDbContext emsContext,
            PermissionVerificator permissionVerificator, UserContext userContext, LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            // The commit set comes from the same RisDbContext, so queries through it and through
            // context.FinancedOrganizationCommits share one change tracker and one SaveChanges.
            this.commitRepository = context.Set<FinancedOrganizationCommit>();
            this.permissionVerificator = permissionVerificator;
            this.emsContext = emsContext;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// достъп до детайл за партидата
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id; Lot must be included because the audit
            // note below reads q.Lot.Number.
            var q = this.context.FinancedOrganizationCommits
                .Include(e=>e.Lot)
                .Include(e=>e.FinancedOrganizationBasicPart.Entity)
                .Single(e => e.Id == id);
            // Read permission is checked against the owning lot rather than the commit, and before
            // the audit entry is built, so the entry is only created once Verify has returned.
            this.permissionVerificator.Verify("registerRnd#read", q.LotId, typeof(FinancedOrganizationLot));

            ActionWorkflow actionWorkflow = new ActionWorkflow()
            {
                FinancedOrganizationLotId = q.LotId,
                Note = $"FinancedOrganizationCommit:GetById: Преглед на финансирана организация с номер {q.Lot.Number}"
            };
            actionWorkflowService.Create(actionWorkflow);

            return this.Ok(q);
        }

        /// <summary>
        /// осъществява достъп до завършено изменение
        /// </summary>
        /// <param name="commitId"></param>
        /// <param name="flag"></param>
        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            var commit = this.context.FinancedOrganizationCommits
                .Single(e => e.Id == commitId);
            // The flag is set on the tracked entity first, but nothing is persisted until
            // SaveChanges, which runs only after VerifyInternalUser returns.
            commit.GroupModificationNotForCommit = flag;

            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");
            this.context.SaveChanges();
        }

        /// <summary>
        /// достъп до потребителския списък от записи
        /// </summary>
        /// <param name="financedOrganizationFilter"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(FinancedOrganizationFilterDto financedOrganizationFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            ActionWorkflow actionWorkflow = new ActionWorkflow()
            {
                Note = $"FinancedOrganizationCommit:GetFiltered: Преглед на финансирани организации"
            };
            actionWorkflowService.Create(actionWorkflow);

            // Starts from the predicate built by the filter DTO; public users are further limited
            // to the lot ids that LotUserService reports as authorized for them.
            var query = financedOrganizationFilter.GetPredicate();
            if (this.userContext.IsPublicUser)
            {
                var ids = this.lotUserService.GetAuthorizedLotIds(typeof(FinancedOrganizationLot));
                query = query.And(e => ids.Contains(e.LotId));
            }

            // Only commits in the five listed states are candidates, so commits in any other state
            // never appear in this list.
            var queryable = this.commitRepository
                .Where(e => e.State == CommitState.DeleteModification
                            || e.State == CommitState.Commit
                            || e.State == CommitState.GroupModification
                            || e.State == CommitState.Draft
                            || e.State == CommitState.CorrectRnd
                            ).Where(query)
                .Include(e => e.FinancedOrganizationBasicPart.Entity)
                .Include(e => e.Lot);
            // Count runs on the filtered query before paging, so it is the total for the filter,
            // not the page size. Example: 45 matches with Offset 20 and Limit 10 give count 45 and
            // the rows ranked 21 to 30 by descending Id.
            var count = queryable.Count();
            var result = queryable.OrderByDescending(e => e.Id)
                .Skip(financedOrganizationFilter.Offset)
                .Take(financedOrganizationFilter.Limit).AsNoTracking();


            return Ok(new {count, data = result.ToList()});
        }
    }
}
