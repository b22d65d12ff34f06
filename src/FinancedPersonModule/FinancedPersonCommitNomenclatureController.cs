/*
 * Serves financed-person records to a nomenclature-select lookup. One endpoint returns the current
 * commit of a single lot; the other returns a filtered list sorted by name. Both read only commits
 * in the Actual, ActualWithModification or InitialDraft state. Both write an action-workflow audit
 * entry before returning. Both eagerly include the lot and the basic part's entity, so the result
 * carries the name and the lot number.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace LanriZa.FinancedPersonModule
{
    [RoutePrefix("api/FinancedPersonCommitNomenclature")]
    public class FinancedPersonCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancedPersonCommitNomenclatureController(
           RisDbContext context,
           PermissionVerificator permissionVerificator,
           UserContext userContext,
           LotUserService lotUserService,
           ActionWorkflowService actionWorkflowService
           )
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
            // The route id is matched against LotId, not the commit's own id. Single throws if the
            // lot has no commit in the three listed states or has more than one. This lookup runs
            // before the permission check below.
            var commit = context.FinancedPersonCommits
                .Include(e => e.FinancedPersonBasicPart.Entity)
                .Include(e => e.Lot)
                .Single(e => e.LotId == id && (e.State == AbInfrastructure.Register.CommitState.Actual || e.State == AbInfrastructure.Register.CommitState.ActualWithModification || e.State == AbInfrastructure.Register.CommitState.InitialDraft));

            permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(FinancedPersonLot));

            // The audit note embeds the lot number, which is available because Lot was included in
            // the query above.
            var actionWorkflow = new ActionWorkflow
            {
                FinancedPersonLotId = commit.LotId,
                Note = $"FinancedPersonCommit:Nomenclature:GetById: Преглед на финансирано лице чрез nomenclature-select с номер {commit.Lot.Number}"
            };

            actionWorkflowService.Create(actionWorkflow);

            return Ok(commit);
        }

        [Route("")]
        public IHttpActionResult Get(string textFilter = null)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var actionWorkflow = new ActionWorkflow
            {
                Note = $"FinancedPersonCommit:Nomenclature:GetAll: Преглед на финансирани лица чрез nomenclature-select"
            };

            actionWorkflowService.Create(actionWorkflow);

            // Starts from an always-true predicate so each optional condition below can be ANDed
            // on. An internal user with no filter gets every commit in the three states.
            var predicate = AbInfrastructure.EntityData.Linq.PredicateBuilder.True<FinancedPersonCommit>();

            if (userContext.IsPublicUser)
            {
                // Public users see only the lots they are authorized for. The captured id list
                // becomes a Contains test inside the query.
                var ids = lotUserService.GetAuthorizedLotIds(typeof(FinancedPersonLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                int textFilterNumber;
                // Only an all-digit string that fits in an int is treated as a lot number. For
                // example "123" matches lot 123, while "-5", "12a" or a digit string too large for
                // int falls through to the name search.
                if (textFilter.All(char.IsDigit) && int.TryParse(textFilter, out textFilterNumber))
                {
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    // Both sides are trimmed and lowercased, so " Acme " matches any entity name
                    // containing "acme" in any case.
                    predicate = predicate.And(e => e.FinancedPersonBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            var commits = context.FinancedPersonCommits
                .Include(e => e.FinancedPersonBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(predicate)
                .Where(e => e.State == AbInfrastructure.Register.CommitState.Actual || e.State == AbInfrastructure.Register.CommitState.ActualWithModification || e.State == AbInfrastructure.Register.CommitState.InitialDraft)
                .OrderBy(e => e.FinancedPersonBasicPart.Entity.Name);

            return Ok(commits.ToList());
        }
    }
}
