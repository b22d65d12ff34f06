/*
 * Serves a read-only HTTP endpoint that takes one organization commit and lists the commits of
 * organizations attached to that commit's lot. Each call first records an ActionWorkflow entry
 * through ActionWorkflowService, then queries commits through the context's OrganizationCommit
 * set.
 */
namespace LanriZa.Lots.OrganizationModule
{
    using System.Data.Entity;
    using System.Linq;
    using System.Web.Http;

    using AbInfrastructure.Register;
    using LanriZa.ActionWorkflows.Models;
    using LanriZa.ActionWorkflows.Services;
    using LanriZa.OrganizationModule;

    [RoutePrefix("api/OrganizationSubordinate")]
    public class OrganizationSubordinateController : ApiController
    {
        private readonly DbSet<OrganizationCommit> commitRepository;

        private readonly RisDbContext context;

        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationSubordinateController(RisDbContext context, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<OrganizationCommit>();
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id, so an unknown id fails the request before
            // any workflow entry is written.
            var parentLotId = this.context.OrganizationCommits.Single(e => e.Id == id).LotId;

            var workflow = new ActionWorkflow
            {
                OrganizationLotId = parentLotId,
                Note = $"OrganizationCommit:OrganizationSubordinate:GetAll: Преглед на факултети/подчинени структури към организация с lotId {parentLotId}"
            };

            // The entry is created before the query runs, so it is recorded even when the list
            // turns out empty.
            this.actionWorkflowService.Create(workflow);

            // Only Draft, Actual and ActualWithModification commits whose unit is active are listed;
            // any other state is left out.
            var entities = this.commitRepository.Include(e => e.OrganizationBasicPart.Entity)
                .Where(e => e.OrganizationBasicPart.Entity.OrganizationLotId == parentLotId
                   && (e.State == CommitState.Draft || e.State == CommitState.Actual || e.State == CommitState.ActualWithModification) && e.OrganizationBasicPart.Entity.IsActive)
                .OrderBy(e => e.OrganizationBasicPart.Entity.Name);

            // The query runs here and returns commits ordered by organization name, each with its
            // basic part entity loaded.
            var result = entities.ToList();

            return Ok(result);
        }
    }
}
