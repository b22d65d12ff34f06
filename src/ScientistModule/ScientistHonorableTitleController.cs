/*
 * Manages the honorable title parts of a scientist commit. All create, read, modification and
 * erase actions, with their permission handling, come from the generic AuthorizedPartController
 * with no extra logic.
 */
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ScientistModule.Models;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/ScientistHonorableTitle")]
    public class ScientistHonorableTitleController : AuthorizedPartController<ScientistLot, ScientistCommit, ScientistHonorableTitlePart, ScientistHonorableTitle>
    {
        public ScientistHonorableTitleController(RisDbContext context,
            PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
