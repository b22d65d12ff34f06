/*
 * Web API controller for program priority parts on the shared multi-part controller base. Its Get
 * override checks read permission on the commit and loads that commit's priority parts with their
 * aggregate includes. It then runs GetCustomLogic on each entity and returns the list.
 */
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ProgramModule.Models;
using System.Linq;
using System.Web.Http;

namespace LanriZa.ProgramModule
{
    [RoutePrefix("api/ProgramCommit/ProgramPriority")]
    public class ProgramPriorityController : AuthorizedPartController<ProgramLot, ProgramCommit, ProgramPriorityPart, ProgramPriority>
    {
        public ProgramPriorityController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) :
                           base(context, permissionVerificator, actionWorkflowService)
        {
        }

        public override IHttpActionResult Get(int commitId)
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);
            // Parts are ordered by their entity's Code. A commit with no priorities yields an
            // empty list, which is returned as is.
            var result = new ProgramPriorityPart().GetAggregateRootIncludes(context).Where(t => t.CommitId == commitId).OrderBy(t => t.Entity.Code).ToList();
            if (result == null)
            {
                return Ok<object>(null);
            }

            // Each entity passes through the overridable GetCustomLogic hook before the list is
            // serialized.
            foreach (var item in result)
            {
                GetCustomLogic(item.Entity);
            }

            return Ok(result);
        }
    }
}
