/*
 * Exposes the correspondence part of a financed-organization commit under its route prefix. Every
 * action comes from AuthorizedSinglePartController, which treats it as a single part per commit.
 * The constructor only forwards the database context, permission verifier and action workflow
 * service to the base class.
 */
using AbInfrastructure.EntityData;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancedOrganizationModule.Models;
using System.Web.Http;

namespace LanriZa.FinancedOrganizationModule
{
    [RoutePrefix("api/FinancedOrganizationCommit/FinancedOrganizationCorrespondence")]
    public class FinancedOrganizationCorrespondenceController : AuthorizedSinglePartController<FinancedOrganizationLot, FinancedOrganizationCommit, FinancedOrganizationCorrespondencePart, FinancedOrganizationCorrespondence>
    {
        public FinancedOrganizationCorrespondenceController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
