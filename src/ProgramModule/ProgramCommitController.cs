/*
 * Authorized Web API endpoints over program commits. They read one commit, toggle a commit's
 * GroupModificationNotForCommit flag, and list commits through a paged filter. Both read endpoints
 * verify permissions and write an ActionWorkflow audit entry before returning data. For public
 * users the filtered list is narrowed to lot ids granted by LotUserService. The list comes back as
 * a total count plus one page of untracked commits, each with its lot and basic part loaded.
 */
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using LanriZa.ProgramModule.Dtos;
using LanriZa.ProgramModule.Models;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa.ProgramModule
{
    [Authorize]
    [RoutePrefix("api/ProgramCommit")]
    public class ProgramCommitController : ApiController
    {
        private readonly DbSet<ProgramCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ProgramCommitController(PermissionVerificator permissionVerificator,
            RisDbContext context,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<ProgramCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Lot is included because the audit note uses its Number. Single throws if no commit
            // has this id.
            var programCommit = context.ProgramCommits.Include(t => t.Lot).Single(e => e.Id == id);

            permissionVerificator.Verify("registerRnd#read", programCommit.LotId, typeof(ProgramLot));

            var workflow = new ActionWorkflow()
            {
                ProgramLotId = programCommit.LotId,
                Note = $"ProgramCommit:GetById: Преглед на програма с номер {programCommit.Lot.Number}"
            };
            actionWorkflowService.Create(workflow);

            return Ok(programCommit);
        }

        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // The flag is set before the internal-user check runs. SaveChanges is reached only
            // after VerifyInternalUser returns.
            context.ProgramCommits.Single(e => e.Id == commitId).GroupModificationNotForCommit = flag;
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            context.SaveChanges();
        }

        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(ProgramFilterDto programFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow()
            {
                Note = $"ProgramCommit:GetFiltered: Преглед на програми"
            };
            actionWorkflowService.Create(workflow);

            Expression<System.Func<ProgramCommit, bool>> predicate = programFilter.GetPredicate();


            // Public users are limited to their authorized lots. Entity Framework translates
            // Contains on the captured id list into an IN filter.
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ProgramLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            // Only commits in these five states are listed; they are selected before the caller's
            // predicate is applied.
            var source = commitRepository.Where(e => (e.State == CommitState.Commited
                                || e.State == CommitState.Modified
                                || e.State == CommitState.Modification
                                || e.State == CommitState.Draft
                                || e.State == CommitState.Erased)).Where(predicate)
                                .Include(e => e.ProgramBasicPart.Entity).
                                Include(e => e.Lot);

            // Counting happens before paging, so totalCount covers every match. For example, 57
            // matches with Offset 20 and Limit 10 give totalCount 57 and the 21st to 30th commits
            // by descending id.
            int totalCount = source.Count();
            // AsNoTracking keeps the returned page out of the context's change tracker.
            var cp = source.OrderByDescending(e => e.Id).Skip(programFilter.Offset).Take(programFilter.Limit).AsNoTracking();
            return Ok(new { totalCount = totalCount, items = cp.ToList() });
        }
    }
}
