/*
 * Serves read-only scientist lookups for a nomenclature select. One action returns a single
 * scientist by integer id, and the other returns a filtered, paged list. Both actions first check
 * the internal-user read permission, fetch the data through the scientist nomenclature service,
 * and create an action workflow entry as an audit note. The constructor receives all dependencies
 * and stores them in read-only fields.
 */
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Lots.ScientistModule;
using LanriZa.Portal.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    /// <summary>
    /// Both actions share this prefix, and the int-constrained id segment tells them apart.
    /// </summary>
    [RoutePrefix("api/ScientistCommitNomenclature")]
    public class ScientistCommitNomenclatureController : ApiController
    {
        // Конструктор с DI
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService;

        public ScientistCommitNomenclatureController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService,
            RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService
            )
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
            this.rasScientistCommitNomenclatureService = rasScientistCommitNomenclatureService;
        }


        // GET: api/ScientistCommitNomenclature/some_id
        [Route("{id:int}")]
        public async Task<IHttpActionResult> Get(int id)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var output = await rasScientistCommitNomenclatureService.GetSingleScientistFromRasAsync(id);

            // The entry is created only after the fetch because its note includes the returned
            // scientist's Number.
            ActionWorkflow actionWorkflow = new ActionWorkflow
            {
                Note = $"ScientistCommitNomenclature:GetById: Преглед на учен чрез nomenclature-select с номер {output.Number}"
            };
            actionWorkflowService.Create(actionWorkflow);

            return Ok(output);
        }

        // GET: api/ScientistCommitNomenclature
        [Route("")]
        public async Task<IHttpActionResult> Get(string textFilter = null, int limit = 10, int? offset = null)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // This entry is written before the list fetch, so it exists even if the later query
            // throws.
            ActionWorkflow actionWorkflow = new ActionWorkflow
            {
                Note = $"ScientistCommitNomenclature:Get: Преглед на учени чрез nomenclature-select"
            };
            this.actionWorkflowService.Create(actionWorkflow);

            // When the query string omits them, limit falls back to 10 and offset to null, and
            // both go to the service unchanged; for example, ?textFilter=ab yields the call ("ab",
            // 10, null).
            var output = await rasScientistCommitNomenclatureService.GetScientistsFromRasAsync(textFilter, limit, offset);

            return Ok(output);
        }
    }
}
