/*
 * Returns the purpose commits of the organization lot that owns a given organization commit. The
 * commit id is resolved to its lot id, and that lot id drives the permission check, the audit
 * record and the query. These steps run in a fixed order: check, then log, then read.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.OrganizationModule.Models;
using LanriZa.PurposeModule.Models;
using AbInfrastructure.Register;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationPurpose")]
    public class OrganizationPurposeController : ApiController
    {
        private readonly DbSet<PurposeCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationPurposeController(RisDbContext context,
                                        PermissionVerificator permissionVerificator,
                                        ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<PurposeCommit>();
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
        }
        
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // The route id names an organization commit, not a lot. Single throws if no commit or
            // more than one commit has this id.
            var lotId = this.context.OrganizationCommits
                .Single(e => e.Id == id).LotId;
            // The read permission is checked against the lot before anything is logged or read.
            this.permissionVerificator.Verify("registerRnd#read", lotId, typeof(OrganizationLot));

            var actionWorkflow = new ActionWorkflow
            {
                OrganizationLotId = lotId,
                Note = $"OrganizationCommit:OrganizationPurpose:GetAll: Преглед на цели към организация с lotId {lotId}"
            };

            // An audit entry tagged with the lot id is written on every call that reaches this
            // point.
            actionWorkflowService.Create(actionWorkflow);

            // The query keeps only commits whose purpose entity belongs to this lot and whose
            // state is one of five listed values: Approved, NotInspected, Touched, Поръчан or
            // Върнат. Commits in any other state are left out.
            var data = this.commitRepository
                .Include(e => e.PurposeBasicPart.Entity)
                .Where(e => e.PurposeBasicPart.Entity.OrganizationLotId == lotId && (e.State == CommitState.Approved || e.State == CommitState.NotInspected || e.State == CommitState.Touched || e.State == CommitState.Поръчан || e.State == CommitState.Върнат));

            // The query is passed unexecuted. It runs against the database when the response is
            // serialized.
            return Ok(data);
        }
    }
}
