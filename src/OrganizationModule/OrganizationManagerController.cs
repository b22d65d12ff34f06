/*
 * Exposes the manager records of organization commits over HTTP by binding the generic authorized
 * part controller to the organization lot, commit, manager part and manager entity types.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule.Models;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationManager")]
    public class OrganizationManagerController : AuthorizedPartController<OrganizationLot, OrganizationCommit, OrganizationManagerPart, OrganizationManager>
    {
        /// <summary>
        /// Adds no logic of its own; the database context, permission checker and workflow service
        /// are handed straight to the base controller.
        /// </summary>
        public OrganizationManagerController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
