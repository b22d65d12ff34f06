/*
 * Exposes the "other" part of a financing organization commit under its own route. It adds no
 * logic of its own, so all actions come from the generic AuthorizedSinglePartController,
 * configured by the lot, commit, part and entity types.
 */
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using System.Web.Http;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ActionWorkflows.Services;


namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationCommit/FinancingOrganizationOther")]
    public class FinancingOrganizationOtherController : AuthorizedSinglePartController<FinancingOrganizationLot, FinancingOrganizationCommit, FinancingOrganizationOtherPart, FinancingOrganizationOther>
    {
        public FinancingOrganizationOtherController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {

        }

    }
}
