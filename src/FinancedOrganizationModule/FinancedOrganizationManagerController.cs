/*
 * Exposes the manager parts of a financed-organization commit under their route prefix. It builds
 * on AuthorizedPartController, not the single-part base, and inherits every action. The
 * constructor only passes the context, permission verifier and workflow service on to the base.
 */
using AbInfrastructure.EntityData;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancedOrganizationModule.Models;
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Models.Parts;

namespace LanriZa.FinancedOrganizationModule
{
    [RoutePrefix("api/FinancedOrganizationCommit/FinancedOrganizationManager")]
    public class FinancedOrganizationManagerController : AuthorizedPartController<FinancedOrganizationLot, FinancedOrganizationCommit, FinancedOrganizationManagerPart, FinancedOrganizationManager>
    {
        public FinancedOrganizationManagerController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
