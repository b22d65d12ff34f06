/*
 * Serves a single competition commit, toggles one of its flags, and returns a filtered, paged list
 * of commits. Each action loads data from the shared RisDbContext and checks permissions through
 * PermissionVerificator. The read actions also record an ActionWorkflow entry before returning.
 * For public users, the list is cut down to the lots that LotUserService reports as authorized for
 * them.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Dtos;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule
{
    [Authorize]
    [RoutePrefix("api/CompetitionCommit")]
    public class CompetitionCommitController : ApiController
    {
        /// <summary>
        /// Taken from the same context as context.CompetitionCommits, so queries through either
        /// name run against one context.
        /// </summary>
        private readonly DbSet<CompetitionCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public CompetitionCommitController(RisDbContext context, UserContext userContext, PermissionVerificator permissionVerificator, LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = this.context.Set<CompetitionCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit, or more than one, has this id. Lot is included because
            // the audit note below reads Lot.Number.
            var item = context.CompetitionCommits
                .Include(t => t.Lot)
                .Single(e => e.Id == id);

            // The check uses the commit's LotId, so the row has to be loaded before it can run.
            this.permissionVerificator.Verify("registerRnd#read", item.LotId, typeof(CompetitionLot));

            var workflow = new ActionWorkflow
            {
                CompetitionLotId = item.LotId,
                Note = $"CompetitionCommit:GetById: Преглед на конкурс с номер {item.Lot.Number}"
            };
            // Every successful read writes an audit entry before the item is returned.
            this.actionWorkflowService.Create(workflow);

            return Ok(item);
        }

        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // The flag is set on the tracked entity first. It reaches the database only at
            // SaveChanges, which comes after the internal-user check.
            var item = context.CompetitionCommits.Single(e => e.Id == commitId);
            item.GroupModificationNotForCommit = flag;
            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");
            context.SaveChanges();
        }

        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(CompetitionFilterDto competitionFilter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "CompetitionCommit:GetFiltered: Преглед на конкурси"
            };
            this.actionWorkflowService.Create(workflow);

            // Starts from a predicate that matches every row, so each And below only narrows it.
            var filterCondition = PredicateBuilder.True<CompetitionCommit>();

            if (this.userContext.IsPublicUser)
            {
                var lotIds = this.lotUserService.GetAuthorizedLotIds(typeof(CompetitionLot));
                // The captured lotIds list is translated into the SQL filter, keeping only commits
                // whose lot is in that list.
                filterCondition = filterCondition.And(e => lotIds.Contains(e.LotId));
            }

            // Only these five commit states are accepted, before the caller's filter and the lot
            // restriction are applied.
            var query = commitRepository
                .Where(e => e.State == CommitState.Draft || e.State == CommitState.Commited ||
                            e.State == CommitState.PreClosed || e.State == CommitState.ReturnedToDraft ||
                            e.State == CommitState.Deleted)
                .Where(competitionFilter.GetPredicate())
                .Where(filterCondition)
                .Include(e => e.CompetitionBasicPart.Entity)
                .Include(e => e.Lot);

            // Counted before paging, so totalCount is the full filtered size, not the page size.
            int totalCount = query.Count();
            // Newest Id first. With Offset 20 and Limit 10, the result is rows 21 to 30 in that
            // order. AsNoTracking leaves the returned entities detached.
            var items = query
                .OrderByDescending(e => e.Id)
                .Skip(competitionFilter.Offset)
                .Take(competitionFilter.Limit)
                .AsNoTracking();

            var r = items.ToList();

            return Ok(new
            {
                totalCount,
                items = r
            });
        }
    }
}
