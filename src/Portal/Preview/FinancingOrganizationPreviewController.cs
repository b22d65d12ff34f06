/*
 * Gives financing organizations the shared lot-preview action under its own route prefix, with
 * their preview, portal service and commit types; it has no logic of its own.
 */
using System.Web.Http;
using LanriZa.Portal.Preview.Models.FinancingOrganization;
using LanriZa.Portal.Preview.Services;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/FinancingOrganizationPreview")]
    public class FinancingOrganizationPreviewController : BasePortalPreviewController<FinancingOrganizationPreview, FinancingOrganizationPortalService,    FinancingOrganizationCommit>
    {
        public FinancingOrganizationPreviewController(FinancingOrganizationPortalService service, ActionWorkflowService actionWorkflowService) : base(service, actionWorkflowService)
        {
        }
    }
}
