/*
 * Exposes, under api/ScientistProjectPartner, the project commits in which a scientist lot appears
 * as an approved or partially approved R&D partner, ordered by project name with the project type
 * eagerly loaded. Get starts from a scientist commit id, also accepts Active project commits and
 * records an ActionWorkflow entry. GetPreview takes the lot id directly, accepts only Approved or
 * PartiallyApproved commits and records nothing.
 */
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ProjectModule.Models;
using LanriZa.ScientistModule;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using AbInfrastructure.Register;
using CommitPartState = AbInfrastructure.Register.PartState;

namespace LanriZa.Lots.ScientistModule
{
    [RoutePrefix("api/ScientistProjectPartner")]
    public class ScientistProjectPartnerController : ApiController
    {
        private readonly DbSet<ProjectCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly ActionWorkflowService actionWorkflowService;

        public ScientistProjectPartnerController(RisDbContext context, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            commitRepository = context.Set<ProjectCommit>();
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws if no scientist commit, or more than one, has this id, so an unknown
            // id fails before any project query runs.
            var lotId = context.ScientistCommits.Single(e => e.Id == id).LotId;
            var res = commitRepository.Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Where(e => e.ProjectPartnerScientistParts.Any(s => s.Entity.ScientistLotId == lotId && s.Entity.IsRND && (s.State == CommitPartState.Approved || s.State == CommitPartState.PartiallyApproved)) &&
                    (e.State == CommitState.Approved || e.State == CommitState.PartiallyApproved || e.State == CommitState.Active)
                )
                .OrderBy(e => e.ProjectBasicPart.Entity.Name)
                .ToList();

            var actionWorkflow = new ActionWorkflow()
            {
                ScientistLotId = lotId,
                Note = $"ScientistCommit:ScientstProject:GetAll: Преглед на проектите към учен с Id {lotId}"
            };

            // Runs after ToList has materialized the query, so the entry is created only when the
            // lookup and the query have both succeeded.
            actionWorkflowService.Create(actionWorkflow);

            return Ok(res);
        }

        [Route("Preview/{lotId:int}")]
        public IHttpActionResult GetPreview(int lotId)
        {
            // Same partner-part filter as Get, but the lot id comes straight from the route and
            // Active commits are left out.
            var res = commitRepository.Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Where(e => e.ProjectPartnerScientistParts.Any(s => s.Entity.ScientistLotId == lotId && s.Entity.IsRND && (s.State == CommitPartState.Approved || s.State == CommitPartState.PartiallyApproved)) &&
                    (e.State == CommitState.Approved || e.State == CommitState.PartiallyApproved)
                )
                .OrderBy(e => e.ProjectBasicPart.Entity.Name)
                .ToList();

            return Ok(res);
        }
    }
}
