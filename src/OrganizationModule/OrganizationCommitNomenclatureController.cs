/*
 * Serves organization lookups for selection lists: a single organization by lot id, a list
 * filtered by text and parent organization, and a paged list for multi-select with a total count.
 * Every action checks read permission and then writes an action workflow entry. The list actions
 * build one predicate step by step: public users are limited to the lots that LotUserService
 * authorizes, and a text made only of digits is matched against the lot number rather than the
 * name. Only commits in the Actual, Modified or ActualWithModification states are listed, while a
 * lookup by id also accepts Draft.
 */
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.OrganizationModule.Dtos;
using LanriZa.Portal.Models;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommitNomenclature")]
    public class OrganizationCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationCommitNomenclatureController(RisDbContext context,
            PermissionVerificator permissionVerificator, UserContext userContext, LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// The workflow entry is written after the lookup, so a lot that is not found leaves no log
        /// entry.
        /// </summary>
        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            permissionVerificator.Verify("registerRnd#read", id, typeof(OrganizationLot));
            // Single throws if the lot has no commit in the Actual, ActualWithModification or
            // Draft state, or more than one.
            var organization = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity).Include(e => e.Lot)
                .Single(e => e.LotId == id && (e.State == CommitState.Actual || e.State == CommitState.ActualWithModification || e.State == CommitState.Draft));

            var actionWorkflow = new ActionWorkflow
            {
                OrganizationLotId = organization.LotId,
                Note = $"OrganizationCommit:Nomenclature:GetById: Преглед на организация чрез nomenclature-select с номер {organization.Lot.Number}"
            };

            actionWorkflowService.Create(actionWorkflow);

            return Ok(organization);
        }

        [Route("")]
        public IHttpActionResult Get([FromUri]OrganizationNomenclatureFilterDto filter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var actionWorkflow = new ActionWorkflow
            {
                Note = $"OrganizationCommit:Nomenclature:GetAll: Преглед на организации чрез nomenclature-select"
            };

            actionWorkflowService.Create(actionWorkflow);

            // Starts from an always-true predicate, and each filter below narrows it with And.
            var predicate = PredicateBuilder.True<OrganizationCommit>();

            // Public users see only their authorized lots unless GetAllData is set; other users
            // are not limited here.
            if (userContext.IsPublicUser && !filter.GetAllData)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));

                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(filter.TextFilter))
            {
                // An all-digit text must equal the lot number exactly, so "123" matches lot 123
                // only. A digit string too large for int makes int.Parse throw.
                if (filter.TextFilter.All(char.IsDigit))
                {
                    int textFilterNumber = int.Parse(filter.TextFilter);
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    // Other text is matched anywhere in the trimmed, lower-cased organization
                    // name.
                    predicate = predicate.And(e => e.OrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
                }
            }

            // Unless IsGetAllOrganizations is set, only children of ParentLotId are listed, and
            // without a ParentLotId only organizations that have no parent lot.
            if (!filter.IsGetAllOrganizations)
            {
                if (filter.ParentLotId != null)
                {
                    predicate = predicate.And(e => e.OrganizationBasicPart.Entity.OrganizationLotId == filter.ParentLotId.Value);
                }
                else
                {
                    predicate = predicate.And(e => e.OrganizationBasicPart.Entity.OrganizationLotId == null);
                }
            }

            var query = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity)
                .Include(e => e.Lot).Where(predicate)
                .Where(e => e.State == CommitState.Actual || e.State == CommitState.Modified || e.State == CommitState.ActualWithModification)
                .OrderBy(e => e.OrganizationBasicPart.Entity.Name);

            // With no Limit every matching row is returned, and those entities stay tracked. With
            // a Limit the rows are paged by name and not tracked; a missing Offset counts as 0, so
            // Limit 20 with no Offset gives the first 20 names.
            var result = filter.Limit == null
                ? query.ToList()
                : query.Skip(filter.Offset ?? 0).Take(filter.Limit.Value).AsNoTracking().ToList();

            return Ok(result);
        }

        /// <summary>
        /// Unlike the plain list, this action ignores GetAllData and parent filtering, matches
        /// digits partially and returns a total count for paging.
        /// </summary>
        [Route("MultiSelect")]
        public IHttpActionResult GetMultiSelect([FromUri]OrganizationNomenclatureFilterDto filter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var actionWorkflow = new ActionWorkflow
            {
                Note = $"OrganizationCommit:MultiNomenclature:GetAll: Преглед на организации чрез multi-nomenclature-select"
            };

            actionWorkflowService.Create(actionWorkflow);

            var predicate = PredicateBuilder.True<OrganizationCommit>();

            // Public users are always limited to their authorized lots here.
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));

                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(filter.TextFilter))
            {
                if (filter.TextFilter.All(char.IsDigit))
                {
                    // The lot number is converted to text in SQL and matched as a substring, so
                    // "12" matches lots 12, 112 and 1203.
                    predicate = predicate.And(e => SqlFunctions.StringConvert((double)e.Lot.Number).Contains(filter.TextFilter));
                }
                else
                {
                    predicate = predicate.And(e => e.OrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
                }
            }

            var query = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity)
                .Include(e => e.Lot).Where(predicate).Where(e => e.State == CommitState.Actual || e.State == CommitState.Modified || e.State == CommitState.ActualWithModification);

            // Paging uses Offset.Value and Limit.Value, so both must be given; a null one throws
            // InvalidOperationException. The newest lot ids come first.
            var organizations = query.OrderByDescending(e => e.LotId)
                .Skip(filter.Offset.Value).Take(filter.Limit.Value).AsNoTracking().ToList();

            // TotalCount runs a separate count over the unpaged query, so it reports every match,
            // not just the current page.
            var result = new SearchResultDto<OrganizationCommit>
            {
                TotalCount = query.Count(),
                Result = organizations
            };

            return Ok(result);
        }
    }
}
