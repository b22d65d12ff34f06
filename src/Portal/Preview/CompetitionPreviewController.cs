/*
 * Gives competitions the shared lot-preview action under its own route prefix, with the
 * competition preview, portal service and commit types; it adds no behaviour of its own.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/CompetitionPreview")]
    public class CompetitionPreviewController : BasePortalPreviewController<CompetitionPreview, CompetitionPortalService, CompetitionCommit>
    {
        public CompetitionPreviewController(CompetitionPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
