/*
 * Serves two read endpoints and one flag update for financed-person commits, each guarded by a
 * permission check, with both reads logged through an ActionWorkflow record. The single-item read
 * checks rights against the commit's lot, so the commit is loaded before verification. The
 * filtered list adds a lot restriction for public users to the posted filter's predicate. It
 * counts the whole match set, then returns one page with personal identifiers hidden.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedPersonModule.Dtos;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule
{
    [Authorize]
    [RoutePrefix("api/FinancedPersonCommit")]
    public class FinancedPersonCommitController : ApiController
    {
        /// <summary>
        /// Obtained from the injected context in the constructor; GetActualFiltered queries through
        /// it, while the other actions use context.FinancedPersonCommits.
        /// </summary>
        private readonly DbSet<FinancedPersonCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;
        public FinancedPersonCommitController(RisDbContext context,
        PermissionVerificator permissionVerificator, UserContext userContext,
        LotUserService lotUserService,
        ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            commitRepository = this.context.Set<FinancedPersonCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id, so a missing id fails before the
            // permission check. The lot id that check needs comes from the loaded commit, which is
            // why the query runs first.
            var q = context.FinancedPersonCommits.Include(e => e.Lot)
            .Include(e => e.FinancedPersonBasicPart.Entity).Single(e => e.Id == id);
            permissionVerificator.Verify("registerRnd#read", q.LotId, typeof(FinancedPersonLot));
            // The read is recorded against the lot with a note that includes the lot number.
            ActionWorkflow aw = new ActionWorkflow()
            {
                FinancedPersonLotId = q.LotId,
                Note = string.Format("FinancedPersonCommit:GetById: Преглед на финансирано лице с номер {0}", q.Lot.Number)
            };
            actionWorkflowService.Create(aw);
            return Ok(q);
        }
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        [HttpGet]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // The flag is changed on the tracked entity here but reaches the database only through
            // SaveChanges, which runs after the internal-user check.
            context.FinancedPersonCommits.Single(e => e.Id == commitId).GroupModificationNotForCommit = flag;
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            context.SaveChanges();
        }

        [Route("Actual/Filtered")]
        [HttpPost]
        public IHttpActionResult GetActualFiltered(FinancedPersonFilterDto FinancedPersonFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            ActionWorkflow aw = new ActionWorkflow()
            {
                Note = "FinancedPersonCommit:GetFiltered: Преглед на финансирани лица"
            };
            actionWorkflowService.Create(aw);
            var predicate = FinancedPersonFilter.GetPredicate();
            if (userContext.IsPublicUser)
            {
                // Public users see only commits whose lot is among the lots they are authorised
                // for; the captured id list becomes an IN-style filter in the query.
                var ids = lotUserService.GetAuthorizedLotIds(typeof(FinancedPersonLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }
            var commitsFullList = this.commitRepository
            .Where(e => e.State == CommitState.Active || e.State == CommitState.Inactive || e.State == CommitState.Returned ||
              e.State == CommitState.Draft || e.State == CommitState.Deleted)
            .Where(predicate)
            .Include(e => e.FinancedPersonBasicPart.Entity)
            .Include(e => e.Lot);
            // Counted before paging, so totalCommits is the size of the whole filtered set, e.g.
            // 57, even when only Limit rows are returned.
            var totalCommits = commitsFullList.Count();
            // Newest ids come first; with Offset 20 and Limit 10 the page holds the 21st to 30th
            // newest matches. AsNoTracking keeps the returned entities out of the context, so the
            // masking below is not picked up by a later SaveChanges.
            var allcommits = commitsFullList.OrderByDescending(e => e.Id)
            .Skip(FinancedPersonFilter.Offset).Take(FinancedPersonFilter.Limit).AsNoTracking().ToList();
            var influenceAgentNames = allcommits.Select(e => e.FinancedPersonBasicPart.Entity);
            foreach (var person in influenceAgentNames)
            {
                person.HideUin();
            }
            return Ok(new
            {
                totalCommits = totalCommits,
                commits = allcommits
            });
        }
    }
}
