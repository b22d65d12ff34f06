/*
 * Web API endpoints read and update result commits, each of which belongs to a result lot. Every
 * read endpoint checks the "registerRnd#read" permission. For public users, access is narrowed to
 * lots the lot user service reports as authorized: either through a per-lot Verify on the loaded
 * commit, or by adding the authorized lot ids to the query. Most read endpoints then record an
 * ActionWorkflow entry through the workflow service. All endpoints share the injected
 * RisDbContext, and commitRepository is just that context's ResultCommit set.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;
using LanriZa.ResultModule.Dtos;
using LanriZa.ResultModule.Models;
using LanriZa.ActionWorkflows.Models;
using System.Collections.Generic;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;


namespace LanriZa.ResultModule
{
    [RoutePrefix("api/ResultCommit")]
    [Authorize]
    public class ResultCommitController : ApiController
    {
        private readonly DbSet<ResultCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ResultCommitController(RisDbContext context, PermissionVerificator permissionVerificator,
            UserContext userContext, LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<ResultCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id. The commit is loaded before the permission
            // check because the check needs its LotId.
            var result = context.ResultCommits
                    .Include(t => t.Lot)
                    .Single(e => e.Id == id);

            permissionVerificator.Verify("registerRnd#read", result.LotId, typeof(ResultLot));

            // For public users, a commit that belongs to a group modification hides its part
            // actions once that group has left Draft. Internal users, and commits with no group,
            // keep the HidePartActions value the entity already has.
            if(result.GroupModificationId.HasValue && userContext.IsPublicUser)
            {
                var group =
                    context.GroupModifications.Single(e => e.Id == result.GroupModificationId.Value);

                result.HidePartActions = group.State != GroupModificationState.Draft;
            }

            ActionWorkflow action = new ActionWorkflow
            {
                ResultLotId = result.LotId,
                Note = $"ResultCommit:GetById: Преглед на резултат с номер {result.LotId}"
            };

            // Records the view against the commit's lot before the commit is returned.
            actionWorkflowService.Create(action);

            return Ok(result);
        }

        /// <summary>
        /// Although it is bound to GET, this endpoint writes: it sets GroupModificationNotForCommit
        /// from the query-string flag and saves. Single throws when the commit id does not exist.
        /// </summary>
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        [HttpGet]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            var commit =
                context.ResultCommits.Single(e => e.Id == commitId);

            commit.GroupModificationNotForCommit = flag;

            context.SaveChanges();
        }

        [Route("Actual/Filtered")]
        [HttpPost]
        public IHttpActionResult GetActualFiltered(ResultFilterDto resultFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var predicate = resultFilter.GetPredicate();

            // Public users are restricted by adding their authorized lot ids to the filter
            // predicate, so both the count and the page see only those lots.
            if (userContext.IsPublicUser)
            {
                var ids =
                    lotUserService.GetAuthorizedLotIds(typeof(ResultLot));

                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            // Only commits in the Postponed, Approved, Crossed or Withdrawn state count as
            // registered here; commits in any other state are excluded before the caller's filter
            // applies.
            var registeredResults = commitRepository
                .Where(e => e.State == CommitState.Postponed
                    || e.State == CommitState.Approved
                    || e.State == CommitState.Crossed
                    || e.State == CommitState.Withdrawn)
                .Where(predicate)
                .Include(e => e.ResultBasicPart.Entity)
                .Include(e => e.Lot);

            // The count is taken over the whole filtered set before Skip and Take, so rowcount is
            // the total and data is one page. For example, with 35 matches, Offset 20 and Limit 10
            // give rowcount 35 and the 21st to 30th commits by descending id.
            var count = registeredResults.Count();

            var result = registeredResults
                .OrderByDescending(e => e.Id)
                .Skip(resultFilter.Offset)
                .Take(resultFilter.Limit)
                .AsNoTracking();

            ActionWorkflow action = new ActionWorkflow
            {
                Note = $"ResultCommit:GetActualFiltered: Преглед на резултати"
            };

            actionWorkflowService.Create(action);

            return Ok(new
            {
                rowcount = count,
                data = result.ToList()
            });
        }

        [Route("CaseLinkData")]
        [HttpPost]
        public IHttpActionResult GetCaseLinkData(ICollection<int> ids)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // Ids that match no commit are simply absent from the output. Public users are
            // narrowed to their authorized lots in the same way as in the filtered list.
            var commits = commitRepository
                .Where(e => ids.Contains(e.Id));

            if (userContext.IsPublicUser)
            {
                var lotIds =
                    lotUserService.GetAuthorizedLotIds(typeof(ResultLot));

                commits = commits.Where(e => lotIds.Contains(e.LotId));
            }

            // Each entry carries only the reason text behind a fixed label; the commit id is not
            // part of the output.
            var links = commits
                .Select(e => new { Details = "Причина за заявлението: " + e.Reason });

            return Ok(links);
        }

        [Route("GetIdsByNumber/{number:int}")]
        public IHttpActionResult GetIdsByNumber(int number)
        {
            // Unlike the filtered list, Crossed commits are not accepted here. Single throws when
            // the lot number has no matching commit or more than one. The int? casts let a missing
            // part yield a null id.
            var commit = context.ResultCommits
             .Include(e => e.Lot)
             .Include(e => e.ResultBasicPart.Entity)
             .Where(e => e.Lot.Number == number
                && (e.State == CommitState.Postponed
                    || e.State == CommitState.Approved
                    || e.State == CommitState.Withdrawn))
             .Select(e => new
             {
                 Name = e.ResultBasicPart.Entity.Name,
                 Number = number,
                 LotId = e.LotId,
                 CommitId = e.Id,
                 ResultBasic = new { Id = (int?)e.ResultBasicPart.Entity.Id },
                 ResultAuthor = new { Id = (int?)e.ResultAuthorPart.Entity.Id },
                 ResultData = new { Id = (int?)e.ResultDataPart.Entity.Id }
             })
             .Single();

            // The permission check runs after the projection, because it needs the projected
            // LotId.
            permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(ResultLot));

            ActionWorkflow action = new ActionWorkflow
            {
                ResultLotId = commit.LotId,
                Note = $"ResultCommit:GetIdsByNumber: Извеждане на Id-тата на всички резултати към партидата с номер {commit.Number}"
            };

            actionWorkflowService.Create(action);

            return Ok(commit);
        }
    }
}
