/*
 * Exposes a read endpoint that, given an organization commit id, lists the project commits whose
 * basic part belongs to the same organization lot. The call first resolves the lot, checks read
 * permission on it, builds the project query, records an action-workflow entry and then returns
 * the query.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.OrganizationModule.Models;
using LanriZa.ProjectModule.Models;
using AbInfrastructure.Register;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationProject")]
    public class OrganizationProjectController : ApiController
    {
        private readonly DbSet<ProjectCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationProjectController(RisDbContext context, 
                                        PermissionVerificator permissionVerificator,
                                        ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<ProjectCommit>();
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
        }
        
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws if no commit or more than one commit has this id, so an unknown id
            // fails before any permission check.
            var lotId = this.context.OrganizationCommits
                .Single(e => e.Id == id).LotId;
            this.permissionVerificator.Verify("registerRnd#read", lotId, typeof(OrganizationLot));

            var data = this.commitRepository
                .Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Where(e => e.ProjectBasicPart.Entity.OrganizationLotId == lotId && (e.State == CommitState.Approved || e.State == CommitState.NotInspected || e.State == CommitState.Touched || e.State == CommitState.Поръчан || e.State == CommitState.Върнат));
            var actionWorkflow = new ActionWorkflow
            {
                OrganizationLotId = lotId,
                Note = $"OrganizationCommit:OrganizationProject:GetAll: Преглед на проектите към организация с lotId {lotId}"
            };

            actionWorkflowService.Create(actionWorkflow);

            return Ok(data);
        }
    }
}
