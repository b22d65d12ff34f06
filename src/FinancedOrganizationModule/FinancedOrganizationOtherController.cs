/*
 * Exposes the "other" part of a financed-organization commit under its route prefix. It builds on
 * AuthorizedSinglePartController and inherits every action unchanged. The constructor only
 * forwards the database context, permission verifier and action workflow service to the base
 * class.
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
    [RoutePrefix("api/FinancedOrganizationCommit/FinancedOrganizationOther")]
    public class FinancedOrganizationOtherController : AuthorizedSinglePartController<FinancedOrganizationLot, FinancedOrganizationCommit, FinancedOrganizationOtherPart, FinancedOrganizationOther>
    {
        public FinancedOrganizationOtherController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
