/*
 * Exposes the correspondence section of organization commits over HTTP by binding the generic
 * single-part controller to the organization lot, commit, correspondence part and correspondence
 * entity types.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule.Models;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationCorrespondence")]
    public class OrganizationCorrespondenceController : AuthorizedSinglePartController<OrganizationLot, OrganizationCommit, OrganizationCorrespondencePart, OrganizationCorrespondence>
    {
        /// <summary>
        /// Adds no logic of its own; the database context, permission checker and workflow service
        /// are handed straight to the base controller.
        /// </summary>
        public OrganizationCorrespondenceController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
