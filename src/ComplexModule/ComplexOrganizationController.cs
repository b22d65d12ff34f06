/*
 * Exposes the organization parts of a complex commit. A commit can hold many of these, unlike the
 * basic and correspondence parts, so the controller derives from the multi-part base rather than
 * the single-part one. Its only logic of its own is GetCustomLogic, which attaches the actual
 * commits of the linked financing organization and organization to each entity.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.Services;

namespace LanriZa.ComplexModule
{
    [RoutePrefix("api/ComplexCommit/ComplexOrganization")]
    public class ComplexOrganizationController : AuthorizedPartController<ComplexLot
        , ComplexCommit
        , ComplexOrganizationPart
        , ComplexOrganization>
    {
        public ComplexOrganizationController(RisDbContext context
            , PermissionVerificator permissionVerificator
            , ActionWorkflowService actionWorkflowService) : base(context,
            permissionVerificator, actionWorkflowService)
        {
        }

        /// <summary>
        /// Each lot id is looked up only when set, and both use CustomLogicService.GetActualCommit
        /// with the flag true, in the same way as the coordinators of the basic part.
        /// </summary>
        protected override void GetCustomLogic(ComplexOrganization entity)
        {
            if (entity.FinancingOrganizationLotId.HasValue)
                entity.FinancingOrganizationCommit =
                    CustomLogicService.GetActualCommit<FinancingOrganizationCommit>(
                        entity.FinancingOrganizationLotId, true, context);

            if (entity.OrganizationLotId.HasValue)
                entity.OrganizationCommit =
                    CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationLotId, true, context);
        }
    }
}
