/*
 * Gives programs the shared lot-preview action under its own route prefix, with the program
 * preview, portal service and commit types; it adds no logic.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Services;
using LanriZa.ProgramModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/ProgramPreview")]
    public class ProgramPreviewController : BasePortalPreviewController<ProgramPreview, ProgramPortalService, ProgramCommit>
    {
        public ProgramPreviewController(ProgramPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
