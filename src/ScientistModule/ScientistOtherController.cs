/*
 * Exposes the single "other" part of a scientist commit under its route prefix. All behaviour and
 * permission checks come unchanged from the inherited single-part controller.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/ScientistOther")]
    public class ScientistOtherController : AuthorizedSinglePartController<ScientistLot, ScientistCommit, ScientistOtherPart, ScientistOther>
    {
        public ScientistOtherController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
