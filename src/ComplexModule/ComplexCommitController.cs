/*
 * Serves HTTP endpoints over ComplexCommit records: reading one commit, setting its
 * GroupModificationNotForCommit flag, and a paged, filtered search of commits in working states.
 * Both read endpoints record an ActionWorkflow entry through ActionWorkflowService before
 * returning data. Access checks go through PermissionVerificator, and in the filtered search
 * public users are further limited to the lot ids that LotUserService returns for ComplexLot.
 */
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Dtos;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure.Linq;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;

namespace LanriZa.ComplexModule
{
    [Authorize]
    [RoutePrefix("api/ComplexCommit")]
    public class ComplexCommitController : ApiController
    {
        private readonly DbSet<ComplexCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly EmsDbContext emsContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ComplexCommitController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            EmsDbContext emsContext,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService
        )
        {
            this.context = context;
            commitRepository = context.Set<ComplexCommit>();
            this.permissionVerificator = permissionVerificator;
            this.emsContext = emsContext;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id; Lot is eagerly loaded because its Number
            // goes into the workflow note below.
            var model = context.ComplexCommits.Include(t => t.Lot).Single(e => e.Id == id);

            // The permission is checked against the commit's lot, so the commit must be loaded
            // first to learn LotId.
            permissionVerificator.Verify("registerRnd#read", model.LotId, typeof(ComplexLot));

            var actionWorkflow = new ActionWorkflow
            {
                ComplexLotId = model.LotId,
                Note = $"ComplexCommit:GetById: Преглед на инфраструктура с номер {model.Lot.Number}"
            };
            actionWorkflowService.Create(actionWorkflow);

            return Ok(model);
        }

        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        [HttpGet]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // The flag is changed only on the tracked entity here; nothing reaches the database
            // until SaveChanges, which runs after the permission call.
            context.ComplexCommits.Single(e => e.Id == commitId).GroupModificationNotForCommit = flag;

            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            context.SaveChanges();
        }


        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(ComplexFilterDto complexFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var updateActionWorkflow = new ActionWorkflow
            {
                Note = "ComplexCommit:GetFiltered: Преглед на инфраструктури"
            };
            actionWorkflowService.Create(updateActionWorkflow);

            // The DTO builds the base predicate from the request fields; for public users it is
            // then narrowed further.
            var predicate = complexFilter.GetPredicate();
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ComplexLot));

                // The authorized ids are loaded once before the query, and Contains on that
                // in-memory list is translated by Entity Framework into an IN clause over LotId.
                predicate = AbInfrastructure.EntityData.Linq.PredicateBuilder.And(predicate, e => ids.Contains(e.LotId));
            }

            // Only commits in these five working states are searched; any other state never
            // appears in this list.
            var searched = commitRepository.Where(e =>
                    e.State == CommitState.UnderModification || e.State == CommitState.UnderDesign ||
                    e.State == CommitState.UnderPreparationBeforeFinish ||
                    e.State == CommitState.UnderConstruction || e.State == CommitState.UnderErase)
                .Where(predicate)
                .Include(e => e.ComplexBasicPart.Entity)
                .Include(e => e.Lot);

            // Counted before paging, so TotalCount is the full number of matches, for example 45
            // matches with Offset 20 and Limit 10 give TotalCount 45 and 10 rows.
            var totalCount = searched.Count();

            // Entity Framework needs an ordering before Skip; ordering by Id descending keeps
            // pages stable, with the highest ids first.
            var complexFiltered = searched
                .OrderByDescending(e => e.Id)
                .Skip(complexFilter.Offset)
                .Take(complexFilter.Limit)
                .AsNoTracking();

            return Ok(new
            {
                TotalCount = totalCount,
                Complexes = complexFiltered.ToList()
            });
        }
    }
}
