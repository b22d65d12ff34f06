/*
 * Exposes public Web API endpoints under api/public for submitting and previewing applications by
 * code and for checking a UIN. Submit and preview first create an action workflow record with a
 * note, then delegate to the application service. The UIN check goes straight to the remote proxy
 * and creates no record.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Portal.Application.Dtos;
using LanriZa.Portal.Application.Models;

namespace LanriZa.Portal.Application
{
    [RoutePrefix("api/public")]
    public class PortalApplicationController : ApiController
    {
        private readonly IApplicationService applicationService;
        private readonly RasApplicationProxyService rasApplicationProxyService;
        private readonly ActionWorkflowService actionWorkflowService;

        public PortalApplicationController(IApplicationService applicationService, ActionWorkflowService actionWorkflowService,
            RasApplicationProxyService rasApplicationProxyService)
        {
            this.applicationService = applicationService;
            this.actionWorkflowService = actionWorkflowService;
            this.rasApplicationProxyService = rasApplicationProxyService;
        }


        /// <summary>
        /// Without a verb attribute, Web API selects POST from the method name. The workflow record
        /// is created before the save is attempted.
        /// </summary>
        [Route("Application")]
        public string Post([FromBody] string application)
        {
            var actionWorkflow = new ActionWorkflow{ Note = "Portal:Applications:Post: Създаване на заявления с код"};
            actionWorkflowService.Create(actionWorkflow);

            return applicationService.SaveApplicationWithCode(application);
        }

        /// <summary>
        /// Preview is the only endpoint here that requires an authenticated caller. Its note
        /// includes the requested code.
        /// </summary>
        [Route("ApplicationPreview/{code}")]
        [HttpGet]
        [Authorize]
        public string Preview([FromUri] string code)
        {
            var actionWorkflow = new ActionWorkflow { Note = $"Portal:Applications:Preview: Преглед на заявления с код: {code}" };
            actionWorkflowService.Create(actionWorkflow);

            return applicationService.GetByCode(code);
        }

        /// <summary>
        /// Returns the proxy result as it is, which is null when the remote call does not succeed.
        /// </summary>
        [Route("CheckUin/{uin}")]
        [HttpGet]
        public object CheckUin(string uin)
        {
            return rasApplicationProxyService.CheckUin(uin);
        }
    }
}
