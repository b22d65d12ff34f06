/*
 * Serves the academic-rank parts of scientist commits and adds an endpoint that fetches academic
 * rank data from the dissertations register through RdRepository for the scientist's lot. Each
 * rank passed through GetCustomLogic gets its linked organization commit attached when it names an
 * organization lot.
 */
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.RegisterDissertationsIntegrationModule;
using LanriZa.ScientistModule.Models;
using LanriZa.Services;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/ScientistAcademicRank")]
    public class ScientistAcademicRankController : AuthorizedPartController<ScientistLot, ScientistCommit, ScientistAcademicRankPart, ScientistAcademicRank>
    {
        private readonly RdRepository rdRepository;

        public ScientistAcademicRankController(RisDbContext context, PermissionVerificator permissionVerificator, RdRepository rdRepository, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.rdRepository = rdRepository;
        }

        protected override void GetCustomLogic(ScientistAcademicRank entity)
        {
            // Ranks without an organization lot keep OrganizationCommit exactly as it was loaded.
            if (entity.OrganizationLotId.HasValue)
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationModule.OrganizationCommit>(entity.OrganizationLotId, true, context);
        }

        [Route("{commitId:int}/GetDissertations")]
        public IHttpActionResult GetFromDissertations(int commitId)
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);

            // Single throws when no commit has this id; the lot is included because the register
            // person id is stored on it.
            var commit = context.Set<ScientistCommit>().Include(e => e.Lot).Single(e => e.Id == commitId);
            var registerDissertationsPersonId = commit.Lot.RegisterDissertationsPersonId;
            // A lot that is not linked to the register gives a null payload rather than an error.
            if (registerDissertationsPersonId != null)
                return Ok(rdRepository.GetScientistAcademicRank(registerDissertationsPersonId.Value));
            return Ok<object>(null);
        }
    }
}
