/*
 * Exposes the correspondence part of a financing organization commit under its own route. It adds
 * no logic, so every action, permission check and workflow entry comes from the generic
 * AuthorizedSinglePartController, configured by the lot, commit, part and entity type arguments.
 */
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using System.Web.Http;
using System.Data.Entity;
using LanriZa.Services;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationCommit/FinancingOrganizationCorrespondence")]
    public class FinancingOrganizationCorrespondenceController : AuthorizedSinglePartController<FinancingOrganizationLot, FinancingOrganizationCommit, FinancingOrganizationCorrespondencePart, FinancingOrganizationCorrespondence>
    {
        public FinancingOrganizationCorrespondenceController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {

        }
    }
}
