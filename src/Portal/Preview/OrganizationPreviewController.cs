/*
 * Gives organizations the shared lot-preview action under its own route prefix, with the
 * organization preview, portal service and commit types; it adds no behaviour.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models.Organization;
using LanriZa.Portal.Preview.Services;
using LanriZa.OrganizationModule;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/OrganizationPreview")]
    public class OrganizationPreviewController : BasePortalPreviewController<OrganizationPreview, OrganizationPortalService, OrganizationCommit>
    {
        public OrganizationPreviewController(OrganizationPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
