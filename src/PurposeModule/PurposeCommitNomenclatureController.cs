/*
 * A Web API controller that feeds nomenclature select lists with purpose commits. The first action
 * returns the current commit of one lot after checking access to that lot. The list action builds
 * a predicate from two sources: the public user's authorized lots and an optional text filter,
 * which matches the lot number when it is all digits and a name substring otherwise. It then
 * filters by state and organization, sorts by name, pages only when a limit is given, and appends
 * a state label to each name. Both actions write an ActionWorkflow audit entry.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using LanriZa.PurposeModule.Models;

namespace LanriZa.PurposeModule
{
    /// <summary>
    /// Commit nomenclature controller, returns the latest only one commit version per Lot
    /// </summary>
    [RoutePrefix("api/PurposeCommitNomenclature")]
    public class PurposeCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;


        public PurposeCommitNomenclatureController(RisDbContext context, PermissionVerificator permissionVerificator, UserContext userContext,
            LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <param name="id">LotId</param>
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // The id here is a lot id. The lot must have exactly one commit in Approved, Draft or
            // Modification state, or Single throws. This state set differs from the list action's,
            // which includes VersionApproved and leaves out Draft.
            var commit = context.PurposeCommits
                .Include(e => e.PurposeBasicPart.Entity)
                .Include(e => e.Lot)
                .Single(e => e.LotId == id && (e.State == CommitState.Approved || e.State == CommitState.Draft || e.State == CommitState.Modification));

            // The permission check runs after the load, once the lot id is known.
            this.permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(PurposeLot));

            var commitGetById = new ActionWorkflow()
            {
                PurposeLotId = commit.LotId,
                Note = $"PurposeCommit:Nomenclature:GetById: Преглед на цел чрез nomenclature-select с номер {commit.Lot.Number}"
            };
            actionWorkflowService.Create(commitGetById);
            return Ok(commit);
        }

        [Route("")]
        public IHttpActionResult Get(int? organizationLotId = null, bool includeDeleted = false, string textFilter = null, int? limit = null, int? offset = null)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            // The predicate starts as always-true so that conditions can be AND-ed on; with no
            // filters every row passes.
            var predicate = PredicateBuilder.True<PurposeCommit>();

            if (userContext.IsPublicUser)
            {
                var lotIds = lotUserService.GetAuthorizedLotIds(typeof(PurposeLot));
                predicate = predicate.And(e => lotIds.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // A digit-only filter such as "123" matches Lot.Number 123, while "12a" falls
                // through to the name search. A digit string beyond int range makes Int32.Parse
                // throw.
                if (textFilter.All(char.IsDigit))
                {
                    int textFilterNumber = Int32.Parse(textFilter);
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    // This is a case-insensitive substring match on trimmed text; for example,
                    // "Alpha" matches "Alphabet project".
                    predicate = predicate.And(e => e.PurposeBasicPart.Entity.Name.Trim().ToLower()
                    .Contains(textFilter.Trim().ToLower()));
                }
            }

            var filteredDataQuery = context.PurposeCommits
                .Include(e=>e.PurposeBasicPart.Entity)
                .Include(e=>e.Lot)
                .Where(e => e.State == CommitState.Approved || e.State == CommitState.VersionApproved || e.State == CommitState.Modification || (includeDeleted ? e.State == CommitState.Expired : false))
                .Where(e => organizationLotId != null ? e.PurposeBasicPart.Entity.OrganizationLotId == organizationLotId : true)
                .Where(predicate)
                .OrderBy(e => e.PurposeBasicPart.Entity.Name);

            // Paging happens only when limit has a value, and offset defaults to 0. Names are
            // changed on the loaded objects only, and this action never calls SaveChanges.
            var purposeCommits = limit.HasValue ?
                    filteredDataQuery.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).AsNoTracking()
                        .ToList()
                        .Select(e =>
                        {
                            // The label from GetStateName is appended directly to the name.
                            e.PurposeBasicPart.Entity.Name = e.PurposeBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                            return e;
                        }) :
                    filteredDataQuery.ToList().Select(e =>
                    {
                        e.PurposeBasicPart.Entity.Name = e.PurposeBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                        return e;
                    });

            var actionWorkflow = new ActionWorkflow
            {
                Note = "PurposeCommit:Nomenclature:GetAll: Преглед на цели чрез nomenclature-select"
            };
            actionWorkflowService.Create(actionWorkflow);
            // Because Select is deferred, this ToList is the single pass that runs the name change
            // once per commit.
            return Ok(purposeCommits.ToList());
        }
    }
}
