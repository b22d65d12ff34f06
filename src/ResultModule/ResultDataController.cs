/*
 * Exposes the base part controller's actions for the data part of result commits under
 * api/ResultCommit/ResultData, adding no behaviour of its own.
 */
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ResultModule.Models;

namespace LanriZa.ResultModule
{
    [System.Web.Http.RoutePrefix("api/ResultCommit/ResultData")]
    public class ResultDataController : AuthorizedSinglePartController<ResultLot, ResultCommit, ResultDataPart, ResultData>
    {
        /// <summary>
        /// All dependencies go straight to the base class.
        /// </summary>
        public ResultDataController(RisDbContext context,
            PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
