/*
 * Gives complexes the shared lot-preview action under its own route prefix, with the complex
 * preview, portal service and commit types; it adds no logic.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Services;
using LanriZa.ComplexModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/ComplexPreview")]
    public class ComplexPreviewController : BasePortalPreviewController<ComplexPreview, ComplexPortalService, ComplexCommit>
    {
        public ComplexPreviewController(ComplexPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
