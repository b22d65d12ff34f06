/*
 * Exposes the other-contestant part of a financing organization commit through the generic
 * AuthorizedPartController. Its only addition fills in the entity's linked commits: a contestant
 * can point to a financing organization lot, an organization lot, both or neither, and for each
 * lot id present the current verified commit is loaded into the matching navigation property.
 */
using System.Data.Entity;
using AbInfrastructure.EntityData;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using System.Web.Http;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Services;


namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationCommit/FinancingOrganizationOtherContestant")]
    public class FinancingOrganizationOtherContestantController : AuthorizedPartController<FinancingOrganizationLot, FinancingOrganizationCommit, FinancingOrganizationOtherContestantPart, FinancingOrganizationOtherContestant>
    {
        public FinancingOrganizationOtherContestantController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {

        }

        /// <summary>
        /// Each link is resolved on its own. A null lot id leaves that commit property untouched
        /// instead of querying, and verifiedOnly: true asks only for the verified actual commit.
        /// </summary>
        protected override void GetCustomLogic(FinancingOrganizationOtherContestant entity)
        {
            if (entity.FinancingOrganizationLotId.HasValue)
            {
                entity.FinancingOrganizationCommit = CustomLogicService.GetActualCommit<FinancingOrganizationCommit>(entity.FinancingOrganizationLotId, verifiedOnly: true, context: context);
            }

            if (entity.OrganizationLotId.HasValue)
            {
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationLotId, verifiedOnly: true, context: context);
            }
        }

    }

}
