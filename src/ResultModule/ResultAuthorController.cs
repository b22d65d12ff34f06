/*
 * Exposes the base part controller's actions for the author part of result commits under
 * api/ResultCommit/ResultAuthor, adding no behaviour of its own.
 */
using System.Web.Http;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ResultModule.Models;

namespace LanriZa.ResultModule
{
    [RoutePrefix("api/ResultCommit/ResultAuthor")]
    public class ResultAuthorController : AuthorizedSinglePartController<ResultLot, ResultCommit, ResultAuthorPart, ResultAuthor>
    {
        /// <summary>
        /// All dependencies go straight to the base class.
        /// </summary>
        public ResultAuthorController(RisDbContext context,
            PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
