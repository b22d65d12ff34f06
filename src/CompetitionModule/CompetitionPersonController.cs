/*
 * Exposes competition person parts under the api/CompetitionCommit/CompetitionPerson route. It
 * inherits its endpoints from the generic multi-part base controller, because a commit holds a
 * collection of person parts rather than a single part.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.CompetitionModule
{
    [RoutePrefix("api/CompetitionCommit/CompetitionPerson")]
    public class CompetitionPersonController :
        Infrastructure.RegisterServices.AuthorizedPartController<CompetitionLot, CompetitionCommit, CompetitionPersonPart, CompetitionPerson>
    {
        public CompetitionPersonController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService){}
    }
}
