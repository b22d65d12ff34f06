/*
 * Exposes equipment records of organization commits over HTTP by binding the generic authorized
 * part controller to the organization lot, commit, equipment part and equipment types.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule.Models;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/Equipment")]
    public class EquipmentController : AuthorizedPartController<OrganizationLot, OrganizationCommit, EquipmentPart, Equipment>
    {
        /// <summary>
        /// Adds no logic of its own; the database context, permission checker and workflow service
        /// are handed straight to the base controller.
        /// </summary>
        public EquipmentController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
