/*
 * Serves the public preview of one lot for a register type. The action first stores an action
 * workflow entry whose note carries the commit type name and the lot id, then returns the preview
 * built by the injected portal service. Subclasses supply the preview, service and commit types
 * and a route prefix.
 */
using System.Web.Http;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Portal.Preview.Services;

namespace LanriZa.Portal.Preview
{
    public class BasePortalPreviewController<TPreview, TService, TCommit> : ApiController
        where TService : BasePortalService<TCommit, TPreview>
        where TCommit : Commit, IEntityIncludes<TCommit>, new()
    {
        private readonly TService service;
        private readonly ActionWorkflowService actionWorkflowService;

        public BasePortalPreviewController(TService service, ActionWorkflowService actionWorkflowService)
        {
            this.service = service;
            this.actionWorkflowService = actionWorkflowService;
        }

        [HttpGet]
        [Route("{lotId}")]
        public TPreview GetPreview(int lotId)
        {
            var actionWorkflow = new ActionWorkflow()
            {
                Note = $"Public:{typeof(TCommit).Name}:GetById: Портал: Преглед на партида с lotId {lotId}"
            };
            // The workflow entry is created before the preview is read, so the request is recorded
            // even if the service call then fails.
            actionWorkflowService.Create(actionWorkflow);
            return service.GetPreview(lotId);
        }
    }
}
