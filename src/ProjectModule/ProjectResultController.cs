/*
 * Returns the results linked to a project. Get takes a project commit id, finds that commit's lot,
 * verifies read permission on the lot and logs an action workflow entry. It then queries result
 * commits whose basic part references the same project lot and whose state is Active, InPlanning,
 * Planned, Closed or Done.
 */
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ResultModule.Models;
using LanriZa.Services;
using System.Data.Entity;
using LanriZa.ProjectModule.Models;

namespace LanriZa.ProjectModule
{
    [RoutePrefix("api/ProjectResult")]
    public class ProjectResultController : ApiController
    {
        private readonly DbSet<ResultCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly PermissionVerificator permissionVerificator;

        public ProjectResultController(
            RisDbContext context,
            ActionWorkflowService actionWorkflowService,
            PermissionVerificator permissionVerificator
        )
        {
            this.context = context;
            // Result commit set taken once from the context and used as the base of the result
            // query.
            this.commitRepository = context.Set<ResultCommit>();
            this.actionWorkflowService = actionWorkflowService;
            this.permissionVerificator = permissionVerificator;
        }
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // The id is a project commit id, not a lot id; matching results by lot returns every
            // result of the project, not only those tied to this commit. An unknown id makes
            // SingleOrDefault return null, and reading LotId then throws a NullReferenceException.
            var projectLotId = context.ProjectCommits.SingleOrDefault(e => e.Id == id).LotId;
            // Checked before the workflow entry is written and before any result is read.
            permissionVerificator.Verify("registerRnd#read", projectLotId, typeof(ProjectLot));
            // Records the viewing against the lot, with the requested commit id in the note.
            var actionWorkflow = new ActionWorkflow() { ProjectLotId = projectLotId, Note = $"ProjectResult:GetById: Преглед на резултатите към проект с Id - {id} " };
            actionWorkflowService.Create(actionWorkflow);
            // The query is not run here; it is enumerated when the response is serialized, so
            // results in other states never leave the database.
            var result = this.commitRepository
                .Include(e => e.ResultBasicPart.Entity)
                .Where(e => e.ResultBasicPart.Entity.ProjectLotId == projectLotId 
                    && (e.State == RegisterState.Active 
                        || e.State == RegisterState.InPlanning 
                        || e.State == RegisterState.Planned 
                        || e.State == RegisterState.Closed
                        || e.State == RegisterState.Done));
            return Ok(result);
        }

    }
}
