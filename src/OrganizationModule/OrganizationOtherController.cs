/*
 * Exposes the other-information section of organization commits over HTTP by binding the generic
 * single-part controller to the organization lot, commit, other part and other entity types.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule.Models;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationOther")]
    public class OrganizationOtherController : AuthorizedSinglePartController<OrganizationLot, OrganizationCommit, OrganizationOtherPart, OrganizationOther>
    {
        /// <summary>
        /// Adds no logic of its own; the database context, permission checker and workflow service
        /// are handed straight to the base controller.
        /// </summary>
        public OrganizationOtherController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
