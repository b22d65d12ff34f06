/*
 * Exposes the correspondence part of a complex commit under
 * api/ComplexCommit/ComplexCorrespondence; all behaviour comes from the single-part controller
 * base, and the constructor only forwards the context, permission verifier and workflow service.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;

namespace LanriZa.ComplexModule
{
    [RoutePrefix("api/ComplexCommit/ComplexCorrespondence")]
    public class ComplexCorrespondenceController : AuthorizedSinglePartController<ComplexLot
        , ComplexCommit
        , ComplexCorrespondencePart
        , ComplexCorrespondence>
    {
        public ComplexCorrespondenceController(RisDbContext context
            , PermissionVerificator permissionVerificator
            , ActionWorkflowService actionWorkflowService) : base(context,
            permissionVerificator, actionWorkflowService)
        {
        }
    }
}
