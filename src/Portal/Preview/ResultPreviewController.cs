/*
 * Gives results the shared lot-preview action under its own route prefix, with the result preview,
 * portal service and commit types; it adds no logic.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Services;
using LanriZa.ResultModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/ResultPreview")]
    public class ResultPreviewController : BasePortalPreviewController<ResultPreview, ResultPortalService, ResultCommit>
    {
        public ResultPreviewController(ResultPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
