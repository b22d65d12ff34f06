/*
 * Serves program commits to selection lists: one commit by id, a filtered list for
 * nomenclature-select, and a paged search with a total count for multi-select. Every action
 * records an ActionWorkflow entry before it queries. Filters start from PredicateBuilder.True and
 * are And-ed together. Public users can be limited to the lot ids that LotUserService authorizes.
 * Only commits in the Modified, Modifying or InitialDraft states are returned, plus Deleted when
 * the list endpoint asks for it.
 */
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using LanriZa.ProgramModule.Models;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Web.Http;

namespace LanriZa.ProgramModule
{
    [RoutePrefix("api/ProgramCommitNomenclature")]
    public class ProgramCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly Infrastructure.OAuth.UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ProgramCommitNomenclatureController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            Infrastructure.OAuth.UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService
            )
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws if no commit has this id. The permission check runs after the load
            // because it needs the commit's LotId.
            var commit = context.ProgramCommits
                .Include(e => e.ProgramBasicPart.Entity)
                .Include(e => e.Lot)
                .Single(e => e.Id == id);
            permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(ProgramLot));

            // Lot is included above, so commit.Lot.Number is loaded for the note without another
            // query.
            var workflow = new ActionWorkflow
            {
                ProgramLotId = commit.LotId,
                Note = $"ProgramCommit:Nomenclature:GetById: Преглед на програма чрез nomenclature-select с номер {commit.Lot.Number}"
            };
            actionWorkflowService.Create(workflow);

            return Ok(commit);
        }

        [Route("")]
        public IHttpActionResult Get(
            string textFilter = null,
            bool includeDeleted = false,
            int? limit = null,
            int? offset = null,
            bool getAllData = true)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = $"ProgramCommit:Nomenclature:GetAll: Преглед на програми чрез nomenclature-select"
            };

            actionWorkflowService.Create(workflow);
            // Starts with an always-true predicate so each optional condition can be And-ed on.
            // With no filters, every commit goes on to the state filter.
            var predicate = PredicateBuilder.True<ProgramCommit>();

            // Public users are limited only when getAllData is false. Because getAllData defaults
            // to true, they see all lots unless the caller opts out. Internal users are never
            // limited here.
            if (userContext.IsPublicUser && !getAllData)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ProgramLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // A digits-only filter is an exact lot-number match, so "42" matches only
                // Lot.Number == 42. int.Parse throws for digit strings too large for int, such as
                // "99999999999".
                if (textFilter.All(char.IsDigit))
                {
                    var textFilterNumber = int.Parse(textFilter);
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    // Any other text is a case-insensitive substring match on the entity name,
                    // with both sides trimmed.
                    predicate = predicate.And(e => e.ProgramBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            // includeDeleted only adds the Deleted state to the allowed states. Results are sorted
            // by entity name.
            var query = context.ProgramCommits
                .Include(e => e.ProgramBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(predicate)
                .Where(e =>
                    e.State == CommitState.Modified ||
                    e.State == CommitState.Modifying ||
                    e.State == CommitState.InitialDraft ||
                    (includeDeleted == true ? e.State == CommitState.Deleted : false))
                .OrderBy(e => e.ProgramBasicPart.Entity.Name);

            // With a limit, offset defaults to 0 and one page is returned. Without a limit, the
            // whole result is loaded and offset is ignored.
            var data = limit.HasValue
                ? query.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value)
                    .AsNoTracking()
                    .ToList()
                    .Select(e =>
                    {
                        // Runs in memory after ToList, so the helper is not translated to SQL. The
                        // returned name is the entity name followed by the state's display name.
                        e.ProgramBasicPart.Entity.Name = e.ProgramBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                        return e;
                    })
                : query.ToList()
                   .Select(e =>
                   {
                       e.ProgramBasicPart.Entity.Name = e.ProgramBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                       return e;
                   });

            // The Select is deferred, so this ToList is what actually appends the state names
            // before the result is serialized.
            return Ok(data.ToList());
        }

        [Route("MultiSelect")]
        public IHttpActionResult GetMultiSelect(
            string textFilter = null,
            int limit = 10,
            int offset = 0)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = $"ProgramCommit:MultiNomenclature:GetAll: Преглед на програми чрез multi-nomenclature-select"
            };
            actionWorkflowService.Create(workflow);
            var predicate = PredicateBuilder.True<ProgramCommit>();

            // Unlike the list endpoint, this one always limits public users to their authorized
            // lots.
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ProgramLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                if (textFilter.All(char.IsDigit))
                {
                    // Here digits do a substring match on the lot number as text, so "4" matches
                    // 4, 14 and 42. StringConvert's leading padding does not affect Contains.
                    predicate = predicate.And(e => SqlFunctions.StringConvert((double)e.Lot.Number).Contains(textFilter));
                }
                else
                {
                    predicate = predicate.And(e => e.ProgramBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            var query = context.ProgramCommits
                .Include(e => e.ProgramBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(predicate)
                .Where(e => e.State == CommitState.Modified || e.State == CommitState.Modifying || e.State == CommitState.InitialDraft);

            // With the defaults (limit 10, offset 0), the first ten matches by descending LotId
            // are returned.
            var result = query
                .OrderByDescending(e => e.LotId)
                .Skip(offset).Take(limit).AsNoTracking().ToList();

            // TotalCount comes from a separate Count over the unpaged query, so it counts all
            // matches rather than just this page.
            var data = new SearchResultDto<ProgramCommit>
            {
                TotalCount = query.Count(),
                Result = result
            };

            return Ok(data);
        }
    }
}
