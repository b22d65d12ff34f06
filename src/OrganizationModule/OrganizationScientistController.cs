/*
 * Returns the scientists linked to the organization lot that owns a given organization commit. The
 * commit is loaded with its basic part entity, and its lot id is used first for a permission check
 * and then for an audit record. The lot id, together with a flag taken from that entity, is then
 * passed to the scientist nomenclature service. The service's awaited result becomes the response
 * body.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.OrganizationModule.Models;
using LanriZa.Lots.ScientistModule;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.ScientistModule;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationScientist")]
    public class OrganizationScientistController : ApiController
    {
        private readonly DbSet<ScientistCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService;

        public OrganizationScientistController(RisDbContext context,
                                        PermissionVerificator permissionVerificator,
                                        ActionWorkflowService actionWorkflowService,
                                        RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService)
        {
            this.context = context;
            this.commitRepository = context.Set<ScientistCommit>();
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
            this.rasScientistCommitNomenclatureService = rasScientistCommitNomenclatureService;
        }
        
        [Route("{id:int}")]
        public async Task<IHttpActionResult> Get(int id)
        {
            // The Include loads the basic part entity in the same query, so the flag below can be
            // read from it directly. Single throws if the id matches no commit or more than one.
            var commit = this.context.OrganizationCommits
                .Include(e => e.OrganizationBasicPart.Entity).Single(e => e.Id == id);
            // Permission is checked against the commit's lot before any logging or data retrieval.
            this.permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(OrganizationLot));

            var actionWorkflow = new ActionWorkflow
            {
                OrganizationLotId = commit.LotId,
                Note = $"OrganizationCommit:OrganizationScientist:GetAll: Преглед на учени към организация с lotId {commit.LotId}"
            };

            actionWorkflowService.Create(actionWorkflow);

            // The flag is true only when the entity's OrganizationLotId is null. For example, a
            // null value gives isActive = true, and 42 gives false.
            var isActive = commit.OrganizationBasicPart.Entity.OrganizationLotId == null;

            // The lot id and the flag above are the only arguments that vary between requests. The
            // other five are fixed, with int.MaxValue passed in the second position.
            var data = await this.rasScientistCommitNomenclatureService.GetScientistsFromRasAsync(null,
                int.MaxValue, 0, commit.LotId, isActive,
                null, true);

            return Ok(data);
        }
    }
}
