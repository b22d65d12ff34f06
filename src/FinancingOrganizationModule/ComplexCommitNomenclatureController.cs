/*
 * Serves complex commits to a nomenclature select over Web API. The by-id action loads the commit
 * of a lot that is in registration, actual or closed, verifies read permission on that lot,
 * records an action-workflow entry and returns the commit. The list action runs
 * VerifyIfInternalUser and records a workflow entry. It then limits public users to their
 * authorised lots, filters by lot number or name, and returns the matching commits in the same
 * three states, sorted by name.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using DocumentState = AbInfrastructure.Register.CommitState;

namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/ComplexCommitNomenclature")]
    public class ComplexCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ComplexCommitNomenclatureController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // The route value is a lot id, not a commit id. Single needs exactly one commit of
            // that lot in these three states, and it throws if there are none or several.
            var complexCommit =
                context.ComplexCommits
                    .Include(e => e.ComplexBasicPart.Entity)
                    .Include(e => e.Lot)
                    .Single(e => e.LotId == id && (e.State == DocumentState.InRegistration
                        || e.State == DocumentState.Actual || e.State == DocumentState.Closed));
            // Permission can only be checked after loading, because the check needs the commit's
            // LotId. The workflow entry is written only if Verify returns.
            permissionVerificator.Verify("registerRnd#read", complexCommit.LotId, typeof(ComplexLot));

            // The note shows the lot number, which is available because Include(e => e.Lot) loaded
            // the lot.
            var actionWorkflowRecport = new ActionWorkflow
            {
                ComplexLotId = complexCommit.LotId,
                Note = $"ComplexCommit:Nomenclature:GetById: Преглед на инфраструктура чрез nomenclature-select с номер {complexCommit.Lot.Number}"
            };
            actionWorkflowService.Create(actionWorkflowRecport);

            return Ok(complexCommit);
        }

        [Route]
        public IHttpActionResult Get(string textFilter = null)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var actionWorkflowRecport = new ActionWorkflow
            {
                Note = "ComplexCommit:Nomenclature:GetAll: Преглед на инфраструктури чрез nomenclature-select"
            };
            // The entry is written before any filtering, so every call that passes
            // VerifyIfInternalUser is logged, whatever it returns.
            actionWorkflowService.Create(actionWorkflowRecport);

            var predicate = PredicateBuilder.True<ComplexCommit>();

            if (userContext.IsPublicUser)
            {
                // Public users see only lots they are authorised for. Contains on the captured ids
                // becomes an IN condition in the SQL query.
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ComplexLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }
            
            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Digits-only text is treated as a lot number: "42" matches lot 42, while "A42"
                // goes to the name search. A digit string larger than int.MaxValue makes int.Parse
                // throw.
                if (textFilter.All(char.IsDigit))
                {
                    var textFilterNumber = int.Parse(textFilter);
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {   
                    // Both sides are trimmed and lower-cased, so " Lab " matches a name that
                    // contains "lab". The comparison is translated into the SQL query.
                    predicate = predicate.And(e => e.ComplexBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            // The state filter matches the by-id action. Sorting by name happens in the database
            // before ToList runs the query.
            var result = context.ComplexCommits
                    .Include(e => e.ComplexBasicPart.Entity)
                    .Include(e => e.Lot)
                    .Where(predicate)
                    .Where(e => e.State == DocumentState.InRegistration || e.State == DocumentState.Actual || e.State == DocumentState.Closed)
                    .OrderBy(e => e.ComplexBasicPart.Entity.Name);

            return Ok(result.ToList());
        }
    }
}
