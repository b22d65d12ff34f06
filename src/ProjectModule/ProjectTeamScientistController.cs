/*
 * Exposes project team scientist parts under the ProjectCommit route prefix and takes all its
 * behaviour from the generic authorized part controller.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ProjectModule.Models;

namespace LanriZa.ProjectModule
{
    [RoutePrefix("api/ProjectCommit/ProjectTeamScientist")]
    public class ProjectTeamScientistController :
        AuthorizedPartController<ProjectLot, ProjectCommit, ProjectTeamScientistPart, ProjectTeamScientist>
    {
        /// <summary>
        /// Passes its three dependencies unchanged to the base, which handles every request.
        /// </summary>
        public ProjectTeamScientistController(RisDbContext context, PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
