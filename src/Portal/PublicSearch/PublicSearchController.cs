/*
 * Serves the public portal's search as POST endpoints under api/Public/Search, each returning an
 * anonymous object with Result and, for all but indicators, TotalCount. Most actions first save an
 * ActionWorkflow entry with a fixed note through actionWorkflowService. They then call
 * IPublicLotService twice with the same filter: once for the page of results and once with the
 * count flag for the total. Scientists instead await one call that yields both values, and
 * indicators take no filter and write no log entry.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Portal.PublicSearch.Services;
using LanriZa.CompetitionModule.Dtos;
using LanriZa.ComplexModule.Dtos;
using LanriZa.FinancedOrganizationModule.Dtos;
using LanriZa.FinancedPersonModule.Dtos;
using LanriZa.FinancingOrganizationModule.Dtos;
using LanriZa.IndicatorsModule.Models;
using LanriZa.OrganizationModule.Dtos;
using LanriZa.ProgramModule.Dtos;
using LanriZa.ProjectModule.Dtos;
using LanriZa.PurposeModule.Dtos;
using LanriZa.ResultModule.Dtos;
using LanriZa.ScientistModule.Dtos;

namespace LanriZa.Portal.PublicSearch
{
    /// <summary>
    /// Each action's Route is appended to this prefix, so GetOrganizations answers at
    /// api/Public/Search/Organization.
    /// </summary>
    [RoutePrefix("api/Public/Search" )]
    public class PublicSearchController : ApiController
    {
        /// <summary>
        /// Data source for every action; each search goes through this interface.
        /// </summary>
        private readonly IPublicLotService publicLotService;
        /// <summary>
        /// Records one audit entry per search request before the query runs; only the Indicator
        /// action does not use it.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;   
        /// <summary>
        /// Both services come in through the constructor and are shared by every action of this
        /// controller instance.
        /// </summary>
        public PublicSearchController(IPublicLotService publicLotService, ActionWorkflowService actionWorkflowService)
        {
            this.publicLotService = publicLotService;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// The filter arrives in the POST body; Web API binds a complex parameter such as
        /// OrganizationFilterDto from the body by default.
        /// </summary>
        [HttpPost]
        [Route("Organization" )]
        public IHttpActionResult GetOrganizations(OrganizationFilterDto filter)
        {
            
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Organization: Портал: Преглед на организации",
            };
            // The entry is saved before the search, so it is written even when the search below
            // throws, and an exception from Create ends the request before any search runs.
            actionWorkflowService.Create(actionWorkFlow );

            // The first call uses the default hasOnlyTotalCount of false and only its results are
            // read; the second passes true and only its totalCount is read, so each request runs
            // the search twice with the same filter.
            return Ok(new
            {
                Result = publicLotService.GetOrganizations(filter ).results,
                TotalCount = publicLotService.GetOrganizations(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("FinancingOrganization" )]
        public IHttpActionResult GetFinancingOrganizations(FinancingOrganizationFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:FinancingOrganization: Портал: Преглед на финансиращи организации",
            };
            actionWorkflowService.Create(actionWorkFlow );

            // Same two-call pattern: the page comes from the first call, the total from the
            // second.
            return Ok(new
            {
                Result = publicLotService.GetFinancingOrganizations(filter ).results,
                TotalCount = publicLotService.GetFinancingOrganizations(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("FinancedOrganization" )]
        public IHttpActionResult GetFinancedOrganizations(FinancedOrganizationFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:FinancedOrganization: Портал: Преглед на финансирани организации",
            };
            actionWorkflowService.Create(actionWorkFlow );

            return Ok(new
            {
                Result = publicLotService.GetFinancedOrganizations(filter ).results,
                TotalCount = publicLotService.GetFinancedOrganizations(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("FinancedPerson" )]
        public IHttpActionResult GetFinancedPeople(FinancedPersonFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:FinancedPerson: Портал: Преглед на финансирано лица",
            };
            actionWorkflowService.Create(actionWorkFlow );

            // The FinancedPerson route maps to GetFinancedPeople; the response has the same shape
            // as the other two-call actions.
            return Ok(new
            {
                Result = publicLotService.GetFinancedPeople(filter ).results,
                TotalCount = publicLotService.GetFinancedPeople(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("Scientist" )]
        public async Task<IHttpActionResult> GetScientists(ScientistFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Scientist: Портал: Преглед на учени",
            };
            actionWorkflowService.Create(actionWorkFlow );

            // One awaited call returns both the page and the total, so this action queries once
            // rather than twice.
            var result = await publicLotService.GetScientists(filter );

            return Ok(new
            {
                Result = result.Result,
                TotalCount = result.TotalCount
            });
        }

        [HttpPost]
        [Route("Project" )]
        public IHttpActionResult GetProjects(ProjectFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Project: Портал: Преглед на проекти",
            };
            actionWorkflowService.Create(actionWorkFlow );

            return Ok(new
            {
                Result = publicLotService.GetProjects(filter ).results,
                TotalCount = publicLotService.GetProjects(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("Program" )]
        public IHttpActionResult GetPrograms(ProgramFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Program: Портал: Преглед на програми",
            };
            actionWorkflowService.Create(actionWorkFlow );

            return Ok(new
            {
                Result = publicLotService.GetPrograms(filter ).results,
                TotalCount = publicLotService.GetPrograms(filter, true ).totalCount
            });
        }

        /// <summary>
        /// Unlike the other actions this one takes no filter, logs nothing and returns no
        /// TotalCount, yet still has to be reached by POST.
        /// </summary>
        [HttpPost]
        [Route("Indicator" )]
        public IHttpActionResult GetIndicators()
        {
            return Ok(new
            {
                Result = publicLotService.GetIndicators()
            });
        }
        
        [HttpPost]
        [Route("Competition" )]
        public IHttpActionResult GetCompetitions(CompetitionFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Competition: Портал: Преглед на конкурси",
            };
            actionWorkflowService.Create(actionWorkFlow );

            return Ok(new
            {
                Result = publicLotService.GetCompetitions(filter ).results,
                TotalCount = publicLotService.GetCompetitions(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("Purpose" )]
        public IHttpActionResult GetPurposes(PurposeFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Purpose: Портал: Преглед на цели",
            };
            actionWorkflowService.Create(actionWorkFlow );

            return Ok(new
            {
                Result = publicLotService.GetPurposes(filter ).results,
                TotalCount = publicLotService.GetPurposes(filter, true ).totalCount
            });
        }

        [HttpPost]
        [Route("Result" )]
        public IHttpActionResult GetResults(ResultFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Result: Портал: Преглед на резултати",
            };
            actionWorkflowService.Create(actionWorkFlow );
            
            return Ok(new
            {                
                Result = publicLotService.GetResults(filter ).results,
                TotalCount = publicLotService.GetResults(filter, true ).totalCount
            });
        }


        [HttpPost]
        [Route("Complex" )]
        public IHttpActionResult GetComplexes(ComplexFilterDto filter)
        {
            //[ACTION WORK FLOW LOG]
            var actionWorkFlow = new ActionWorkflow
            {
                Note = "Public:Search:Complex: Портал: Преглед на инфраструктури",
            };
            actionWorkflowService.Create(actionWorkFlow );
            
            // When the service is EfPublicLotService, the page call also attaches the current
            // organization and financing organization commits to each complex's organization
            // parts; the count call does not.
            return Ok(new
            {                
                Result = publicLotService.GetComplexes(filter ).results,
                TotalCount = publicLotService.GetComplexes(filter, true ).totalCount
            });
        }
    }
}
