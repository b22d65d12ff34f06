/*
 * Exposes the single correspondence part of a scientist commit under its route prefix. It inherits
 * the single-part controller unchanged, so reads, edits and erasure follow that base class alone.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/ScientistCorrespondence")]
    public class ScientistCorrespondenceController : AuthorizedSinglePartController<ScientistLot, ScientistCommit, ScientistCorrespondencePart, ScientistCorrespondence>
    {
        public ScientistCorrespondenceController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
