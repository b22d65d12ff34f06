/*
 * Gives scientists the shared lot-preview action under its own route prefix, with the scientist
 * preview, portal service and commit types; it adds no behaviour of its own.
 */
using System.Web.Http;
using LanriZa.ScientistModule;
using LanriZa.Portal.Preview.Models.Scientist;
using LanriZa.Portal.Preview.Services;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/ScientistPreview")]
    public class ScientistPreviewController : BasePortalPreviewController<ScientistPreview, ScientistPortalService, ScientistCommit>
    {
        public ScientistPreviewController(ScientistPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
