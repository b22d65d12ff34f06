/*
 * Serves read-only HTTP endpoints that, given an organization commit id, list the complex commits
 * tied to that organization's lot in one of four roles: coordinator, scientific coordinator,
 * financial coordinator or scientific consortium member. Each action runs the same steps in the
 * same order. It looks up the commit's LotId, calls the permission verificator with
 * "registerRnd#read" for that lot, records an ActionWorkflow entry through the workflow service,
 * and then builds a query over the shared ComplexCommit set. All four queries share one state
 * filter, so a commit in any state other than Draft, Edit, Rejected, Validated or Removed is never
 * returned.
 */
using Microsoft.Owin.Security;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

using System.Data.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Enums;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;
using LanriZa.OrganizationModule;
using ComplexCommitState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Lots.OrganizationModule
{
    /// <summary>
    /// Every action route puts an {id:int} segment under this prefix, so a request whose id is not
    /// an integer matches none of these actions.
    /// </summary>
    [RoutePrefix("api/OrganizationComplex")]
    public class OrganizationComplexController : ApiController
    {
        /// <summary>
        /// Taken once from the context in the constructor; all four actions query this set and
        /// eager-load from it.
        /// </summary>
        private readonly DbSet<ComplexCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationComplexController(RisDbContext context,
            PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<ComplexCommit>();
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
        }
        
        [Route("{id:int}/OrganizationCoordinator")]
        public IHttpActionResult GetOrganizationCoordinator(int id)
        {
            // Single throws if no organization commit has this id, or if more than one does. The
            // request then ends before any permission check or workflow record. Only the LotId is
            // used from here on.
            var lotId = context.OrganizationCommits.Single(e => e.Id == id).LotId;

            // The permission is checked for the lot, not for the commit id that was passed in. It
            // runs before anything is recorded or queried.
            permissionVerificator.Verify("registerRnd#read", lotId, typeof(OrganizationLot));

            var workflow = new ActionWorkflow()
            {
                OrganizationLotId = lotId,
                Note = $"OrganizationCommit:OrganizationComplex:OrganizationCoordinator: Преглед на координаторите към организация с lotId {lotId}",
            };

            // The view is recorded before the query is built. The Note names the endpoint path and
            // ends with the lot id, so lot 42 gives a note ending "lotId 42".
            actionWorkflowService.Create(workflow);

            // The query is not run here. Ok receives the IQueryable, and it is enumerated when the
            // response is serialized, with ComplexBasicPart.Entity eagerly loaded. Both the role
            // flag and the matching lot id must hold. For example, an entity whose
            // OrganizationCoordinatorLotId equals the lot but whose IsCoordinatorRND is false is
            // left out.
            var query = commitRepository
                .Include(e => e.ComplexBasicPart.Entity)
                .Where(e => e.ComplexBasicPart.Entity.IsCoordinatorRND
                            && e.ComplexBasicPart.Entity.OrganizationCoordinatorLotId == lotId
                            && (e.State == ComplexCommitState.Draft || e.State == ComplexCommitState.Edit || e.State == ComplexCommitState.Rejected
                                || e.State == ComplexCommitState.Validated || e.State == ComplexCommitState.Removed));


            return Ok(query);
        }

        [Route("{id:int}/OrganizationScientificCoordinator")]
        public IHttpActionResult GetOrganizationScientificCoordinator(int id)
        {
            var lotId = context.OrganizationCommits.Single(e => e.Id == id).LotId;

            permissionVerificator.Verify("registerRnd#read", lotId, typeof(OrganizationLot));

            var workflow = new ActionWorkflow()
            {
                OrganizationLotId = lotId,
                Note = $"OrganizationCommit:OrganizationComplex:OrganizationScientificCoordinator: Преглед на научен координатор към организация с lotId {lotId}",
            };

            actionWorkflowService.Create(workflow);

            // Same pattern as the coordinator query, but it matches on the scientific-coordinator
            // flag and its own lot id field.
            var query = commitRepository
                .Include(e => e.ComplexBasicPart.Entity)
                .Where(e => e.ComplexBasicPart.Entity.IsScientificCoordinatorRND
                        && e.ComplexBasicPart.Entity.OrganizationScientificCoordinatorLotId == lotId
                        && (e.State == ComplexCommitState.Draft || e.State == ComplexCommitState.Edit || e.State == ComplexCommitState.Rejected
                            || e.State == ComplexCommitState.Validated || e.State == ComplexCommitState.Removed));


            return Ok(query);
        }

        [Route("{id:int}/OrganizationFinancialCoordinator")]
        public IHttpActionResult GetOrganizationFinancialCoordinator(int id)
        {
            var lotId = context.OrganizationCommits.Single(e => e.Id == id).LotId;

            permissionVerificator.Verify("registerRnd#read", lotId, typeof(OrganizationLot));

            var workflow = new ActionWorkflow()
            {
                OrganizationLotId = lotId,
                Note = $"OrganizationCommit:OrganizationComplex:OrganizationFinancialCoordinator: Преглед на финансов координатор към организация с lotId {lotId}",
            };

            actionWorkflowService.Create(workflow);

            // Same pattern again, keyed on the financial-coordinator flag and lot id.
            var query = commitRepository
                .Include(e => e.ComplexBasicPart.Entity)
                .Where(e => e.ComplexBasicPart.Entity.IsFinancialCoordinatorRND
                            && e.ComplexBasicPart.Entity.OrganizationFinancialCoordinatorLotId == lotId
                            && (e.State == ComplexCommitState.Draft || e.State == ComplexCommitState.Edit || e.State == ComplexCommitState.Rejected
                                || e.State == ComplexCommitState.Validated || e.State == ComplexCommitState.Removed));

            return Ok(query);
        }
        
        [Route("{id:int}/OrganizationConsoritumMembers")]
        public IHttpActionResult GetOrganizationConsoritumMembers(int id)
        {
            var lotId = context.OrganizationCommits.Single(e => e.Id == id).LotId;

            permissionVerificator.Verify("registerRnd#read", lotId, typeof(OrganizationLot));

            var workflow = new ActionWorkflow()
            {
                OrganizationLotId = lotId,
                Note =$"OrganizationCommit:OrganizationComplex:OrganizationConsoritumMembers: Преглед на членове на консорциум към организация с lotId {lotId}",
            };

            actionWorkflowService.Create(workflow);

            // Unlike the three coordinator queries, membership is found through
            // ComplexOrganizationParts. A commit matches if at least one part is a Scientific
            // organization on this lot, so a commit that lists the lot twice still appears once.
            // The include loads only the basic part, not the organization parts the filter reads.
            var query = commitRepository
                .Include(e => e.ComplexBasicPart.Entity)
                .Where(e => e.ComplexOrganizationParts.Any(t => t.Entity.OrganizationTypeEnum == OrganizationTypeEnum.Scientific && t.Entity.OrganizationLotId == lotId)
                            && (e.State == ComplexCommitState.Draft || e.State == ComplexCommitState.Edit || e.State == ComplexCommitState.Rejected
                                || e.State == ComplexCommitState.Validated || e.State == ComplexCommitState.Removed));

            return Ok(query);
        }
        
    }
}
