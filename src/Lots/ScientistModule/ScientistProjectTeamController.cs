/*
 * Serves two read-only lookups of project commits tied to a scientist lot, each with a full route
 * and a preview route. ScientistProjectTeamController matches projects whose team parts include
 * the lot as an approved or partially approved R&D member. The nested
 * ScientistSupervisorController matches projects whose basic part names the lot as its scientist,
 * with the basic part itself approved or partially approved. In both, Get resolves the lot from a
 * scientist commit id, also admits Active project commits and records an ActionWorkflow entry,
 * while GetPreview takes the lot id directly, admits only Approved or PartiallyApproved commits
 * and writes nothing.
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
    [RoutePrefix("api/ScientistProjectTeam")]
    public class ScientistProjectTeamController : ApiController
    {
        private readonly DbSet<ProjectCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly ActionWorkflowService actionWorkflowService;

        public ScientistProjectTeamController(RisDbContext context, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            commitRepository = context.Set<ProjectCommit>();
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Translates the scientist commit id into its lot id; Single throws when the id is
            // missing or matches more than one row.
            var lotId = context.ScientistCommits.Single(e => e.Id == id).LotId;
            // A commit qualifies only if at least one single team part matches the lot, the R&D
            // flag and the part state together; matches spread across different parts do not
            // count.
            var res = commitRepository.Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Where(e => e.ProjectTeamScientistParts.Any(s => s.Entity.ScientistLotId == lotId && s.Entity.IsRND && (s.State == CommitPartState.Approved || s.State == CommitPartState.PartiallyApproved)) &&
                    (e.State == CommitState.Approved || e.State == CommitState.PartiallyApproved || e.State == CommitState.Active)
                )
                .OrderBy(e => e.ProjectBasicPart.Entity.Name)
                .ToList();

            var actionWorkflow = new ActionWorkflow()
            {
                ScientistLotId = lotId,
                Note = $"ScientistCommit:ScientstProjectTeam:Get: Преглед на партньори по проекти към учен с lotId {lotId}"
            };

            // Created after ToList, so no entry is written when the lookup or the query fails.
            actionWorkflowService.Create(actionWorkflow);

            return Ok(res);
        }

        [Route("Preview/{lotId:int}")]
        public IHttpActionResult GetPreview(int lotId)
        {
            // Same team filter as Get but without Active commits; for example, an Active commit
            // with a matching approved team part appears in Get and not here.
            var res = commitRepository.Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Where(e => e.ProjectTeamScientistParts.Any(s => s.Entity.ScientistLotId == lotId && s.Entity.IsRND && (s.State == CommitPartState.Approved || s.State == CommitPartState.PartiallyApproved)) &&
                    (e.State == CommitState.Approved || e.State == CommitState.PartiallyApproved)
                )
                .OrderBy(e => e.ProjectBasicPart.Entity.Name)
                .ToList();

            return Ok(res);
        }
        /// <summary>
        /// Has its own route prefix and filters on the project's basic part rather than on a
        /// collection of scientist parts.
        /// </summary>
        [RoutePrefix("api/ScientistSupervisor")]
        public class ScientistSupervisorController : ApiController
        {
            private readonly DbSet<ProjectCommit> commitRepository;
            private readonly RisDbContext context;
            private readonly ActionWorkflowService actionWorkflowService;

            public ScientistSupervisorController(RisDbContext context, ActionWorkflowService actionWorkflowService)
            {
                this.context = context;
                commitRepository = context.Set<ProjectCommit>();
                this.actionWorkflowService = actionWorkflowService;
            }

            [Route("{id:int}")]
            public IHttpActionResult Get(int id)
            {
                var lotId = context.ScientistCommits.Single(e => e.Id == id).LotId;
                // The part-state check applies to the basic part itself, so the lot must own a
                // basic part that is Approved or PartiallyApproved, and the commit must be
                // Approved, PartiallyApproved or Active.
                var res = context.ProjectCommits.Include(t => t.ProjectBasicPart.Entity.ProjectType)
                    .Where(e =>
                     e.ProjectBasicPart.Entity.ScientistLotId == lotId && e.ProjectBasicPart.Entity.IsRND &&
                     (e.ProjectBasicPart.State == CommitPartState.Approved || e.ProjectBasicPart.State == CommitPartState.PartiallyApproved) &&
                     (e.State == CommitState.Approved || e.State == CommitState.PartiallyApproved || e.State == CommitState.Active)
                     )
                    .OrderBy(e => e.ProjectBasicPart.Entity.Name)

                    .ToList();

                var actionWorkflow = new ActionWorkflow()
                {
                    ScientistLotId = lotId,
                    Note = $"ScientistCommit:ScientistSupervisor:Get: Преглед на ръководител на учен с lotId {lotId}"
                };

                // Recorded after the list is built, keyed by the lot id resolved from the
                // scientist commit.
                actionWorkflowService.Create(actionWorkflow);

                return Ok(res);
            }

            [Route("Preview/{lotId:int}")]
            public IHttpActionResult GetPreview(int lotId)
            {
                // Preview variant: the lot id comes straight from the route, Active commits are
                // excluded and no workflow entry is written.
                var res = context.ProjectCommits.Include(t => t.ProjectBasicPart.Entity.ProjectType)
                    .Where(e =>
                    e.ProjectBasicPart.Entity.ScientistLotId == lotId && e.ProjectBasicPart.Entity.IsRND &&
                    (e.ProjectBasicPart.State == CommitPartState.Approved || e.ProjectBasicPart.State == CommitPartState.PartiallyApproved) &&
                    (e.State == CommitState.Approved || e.State == CommitState.PartiallyApproved))
                    .OrderBy(e => e.ProjectBasicPart.Entity.Name)
                    .ToList();

                return Ok(res);
            }
        }
    }
}
