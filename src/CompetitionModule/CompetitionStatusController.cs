/*
 * Exposes the status part of a competition commit under the
 * api/CompetitionCommit/CompetitionStatus route. It declares no endpoints of its own and inherits
 * all of them from the generic single-part base controller. That base receives the injected
 * context, permission verificator and workflow service.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.CompetitionModule
{
    [RoutePrefix("api/CompetitionCommit/CompetitionStatus")]
    public class CompetitionStatusController :
        Infrastructure.RegisterServices.AuthorizedSinglePartController<CompetitionLot, CompetitionCommit, CompetitionStatusPart, CompetitionStatus>
    {
        public CompetitionStatusController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService){}
    }
}
