/*
 * Exposes project partner scientist parts under the ProjectCommit route prefix and takes all its
 * behaviour from the generic authorized part controller.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ProjectModule.Models;

namespace LanriZa.ProjectModule
{
    [RoutePrefix("api/ProjectCommit/ProjectPartnerScientist")]
    public class ProjectPartnerScientistController :
        AuthorizedPartController<ProjectLot, ProjectCommit, ProjectPartnerScientistPart, ProjectPartnerScientist>
    {
        /// <summary>
        /// Hands the context, permission checker and workflow service to the base, which does all
        /// the work.
        /// </summary>
        public ProjectPartnerScientistController(RisDbContext context, PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
