/*
 * Gives purposes the shared lot-preview action under its own route prefix, with the purpose
 * preview, portal service and commit types; it adds no logic.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Services;
using LanriZa.PurposeModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/PurposePreview")]
    public class PurposePreviewController : BasePortalPreviewController<PurposePreview, PurposePortalService, PurposeCommit>
    {
        public PurposePreviewController(PurposePortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
