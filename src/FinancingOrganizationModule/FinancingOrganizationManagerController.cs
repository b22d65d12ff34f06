/*
 * Exposes the manager part of a financing organization commit through the generic
 * AuthorizedPartController, unlike the single-part controllers in this module. It adds nothing, so
 * all behavior comes from the base type's arguments.
 */
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Infrastructure.Permissions;
using System.Web.Http;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationCommit/FinancingOrganizationManager")]
    public class FinancingOrganizationManagerController : AuthorizedPartController<FinancingOrganizationLot, FinancingOrganizationCommit, FinancingOrganizationManagerPart, FinancingOrganizationManager>
    {
        public FinancingOrganizationManagerController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {

        }

    }

}
