/*
 * Serves the partner organization parts of a project commit through the generic part controller.
 * Its only addition is GetCustomLogic, which attaches the actual commit of the referenced
 * organization lot when one is set and leaves OrganizationCommit alone when the id is null.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.Services;

namespace LanriZa.ProjectModule
{
    [RoutePrefix("api/ProjectCommit/ProjectPartnerOrganization")]
    public class ProjectPartnerOrganizationController :
        AuthorizedPartController<ProjectLot, ProjectCommit, ProjectPartnerOrganizationPart, ProjectPartnerOrganization>
    {
        public ProjectPartnerOrganizationController(RisDbContext context, PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }

        protected override void GetCustomLogic(ProjectPartnerOrganization entity)
        {
            if (entity.OrganizationLotId.HasValue)
            {
                // Passes true and the controller's context to the same lookup the basic project
                // controller uses.
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>
                    (entity.OrganizationLotId, true, context);
            }
        }
    }
}
