/*
 * Web API controller for the purpose part of a program commit. It adds no behavior of its own and
 * relies on the authorized single-part base controller for every action.
 */
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ProgramModule.Models;
using System.Web.Http;

namespace LanriZa.ProgramModule
{
    [RoutePrefix("api/ProgramCommit/ProgramPurpose")]
    public class ProgramPurposeController : AuthorizedSinglePartController<ProgramLot, ProgramCommit, ProgramPurposePart, ProgramPurpose>
    {
        public ProgramPurposeController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) :
                                       base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
