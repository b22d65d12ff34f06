/*
 * Serves the lookup data for a nomenclature select of financed organizations: one endpoint returns
 * a single commit by lot id, the other returns a filtered list. Both read only commits in the
 * Actual, ActualWithModification or Draft state, with the basic part's entity and the lot loaded
 * eagerly so the caller can show the name and lot number. Each request writes an ActionWorkflow
 * entry through ActionWorkflowService. The read permission is checked per lot for a single item
 * and against the internal-user check for the list, where public users are further limited to the
 * lot ids they are authorized for.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Models;

using LanriZa.Infrastructure.Permissions;
using System;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;

namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancedOrganizationCommitNomenclature")]
    public class FinancedOrganizationCommitNomenclatureController : ApiController
    {
        /// <summary>
        /// Shared by both actions. Public-user filtering also depends on userContext and
        /// lotUserService, which is why they are injected alongside the permission verifier.
        /// </summary>
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancedOrganizationCommitNomenclatureController(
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


        /// <summary>
        /// Despite the parameter name, id is a lot id, not a commit id, since the query filters on
        /// LotId.
        /// </summary>
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws if the lot has no commit in the three accepted states, or more than
            // one, so the lot must hold exactly one such commit.
            var query = context.FinancedOrganizationCommits
                .Include(e => e.FinancedOrganizationBasicPart.Entity)
                .Include(e => e.Lot)
                .Single(e => e.LotId == id &&
                (e.State == CommitState.Actual || e.State == CommitState.ActualWithModification || e.State == CommitState.Draft));

            // The lot-level read check runs only after the commit has loaded, because it needs
            // query.LotId.
            permissionVerificator.Verify("registerRnd#read", query.LotId, typeof(FinancedOrganizationLot));

            // The entry is tied to the lot and embeds the lot number, which is why Include(e =>
            // e.Lot) is needed above.
            var actionWorkflow = new ActionWorkflow
            {
                FinancedOrganizationLotId = query.LotId,
                Note = $"FinancedOrganizationCommit:Nomenclature:GetById:  Преглед на финансирана организация чрез nomenclature-select с номер {query.Lot.Number}",
            };
            actionWorkflowService.Create(actionWorkflow);

            return Ok(query);
        }

        [Route("")]
        public IHttpActionResult Get(string textFilter = null)
        {
            // No lot id is known here, so the read permission is checked without one before any
            // data is read.
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var actionWorkflow = new ActionWorkflow
            {
                Note = "FinancedOrganizationCommit:Nomenclature:GetAll:  Преглед на финансирани организации чрез nomenclature-select"

            };
            actionWorkflowService.Create(actionWorkflow);

            // Starting from an always-true predicate lets the optional filters below be chained
            // with And whether or not any of them applies.
            Expression<Func<FinancedOrganizationCommit, bool>> predicate = AbInfrastructure.EntityData.Linq.PredicateBuilder.True<FinancedOrganizationCommit>();
            if (userContext.IsPublicUser)
            {
                // Public users only see lots returned for them. With no authorized lots, ids is
                // empty and the list comes back empty. Other users are not restricted by lot.
                var ids = lotUserService.GetAuthorizedLotIds(typeof(FinancedOrganizationLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Input made only of digits is treated as a lot number, and anything else as a
                // name. For example, "12" matches lots 12, 112 and 1203, while " 12" contains a
                // space and so goes to the name search.
                if (textFilter.All(char.IsDigit))
                {
                    // StringConvert turns the number into text on the database side so that
                    // Contains can do a substring match on it.
                    predicate = predicate.And(e => SqlFunctions.StringConvert((double)e.Lot.Number).Contains(textFilter));
                }
                else
                {
                    // Both sides are trimmed and lowercased, so the name match ignores case and
                    // surrounding spaces.
                    predicate = predicate.And(e => e.FinancedOrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            // The state filter is applied after the caller predicate, matching the single-item
            // action, and the results are ordered by organization name.
            var query = context.FinancedOrganizationCommits
                .Include(e => e.FinancedOrganizationBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(predicate)
                .Where(e => e.State == CommitState.Actual || e.State == CommitState.ActualWithModification || e.State == CommitState.Draft)
                .OrderBy(e => e.FinancedOrganizationBasicPart.Entity.Name);

            return Ok(query.ToList());
        }
    }
}
