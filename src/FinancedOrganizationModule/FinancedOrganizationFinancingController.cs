/*
 * Exposes the financing parts of a financed-organization commit under their route prefix. It
 * builds on AuthorizedPartController rather than the single-part variant, and it adds no actions
 * of its own. The constructor forwards the context, permission verifier and workflow service to
 * the base.
 */
using AbInfrastructure.EntityData;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Infrastructure.WebApi;
using LanriZa.FinancedOrganizationModule.Models;
using System.Web.Http;

namespace LanriZa.FinancedOrganizationModule
{
    [RoutePrefix("api/FinancedOrganizationCommit/FinancedOrganizationFinancing")]
    public class FinancedOrganizationFinancingController : AuthorizedPartController<FinancedOrganizationLot, FinancedOrganizationCommit, FinancedOrganizationFinancingPart, FinancedOrganizationFinancing>
    {
        public FinancedOrganizationFinancingController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
