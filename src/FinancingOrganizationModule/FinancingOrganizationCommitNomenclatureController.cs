/*
 * Serves read-only lookups of financing organization commits for selection widgets: one commit by
 * lot id, a full filtered list, and a paged list with a total. Each action makes a permission call
 * and records an ActionWorkflow note of what was viewed. Each query eager-loads the basic part's
 * entity and the lot. The list actions build one predicate step by step: public users are limited
 * to the lot ids that lotUserService authorizes, and an optional text filter matches either the
 * lot number (all-digit input) or the organization name.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Data.Entity;
using System.Data.Entity.SqlServer;

using AbInfrastructure.EntityData.Linq;
using LanriZa.Infrastructure.Permissions;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;
using RisModule = AbInfrastructure;

namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationCommitNomenclature")]
    public class FinancingOrganizationCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancingOrganizationCommitNomenclatureController(RisDbContext context,
            PermissionVerificator permissionVerificator,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService)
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
                        // The id is a lot id, not a commit id. Single throws if no commit of that
                        // lot is Registered, in Modification or in Registration, and also if more
                        // than one is.
                        var commit = context.FinancingOrganizationCommits.Include(e => e.FinancingOrganizationBasicPart.Entity)
                .Include(e => e.Lot)
                .Single(e => e.LotId == id &&
                (e.State == RisModule.Register.RegisterCommitState.Registered ||
                e.State == RisModule.Register.RegisterCommitState.Modification ||
                e.State == RisModule.Register.RegisterCommitState.Registration));

            // Checked against the loaded commit's lot. The commit is therefore read before access
            // is verified, but it is returned only after this call completes.
            permissionVerificator.Verify("registerRnd#read",
                commit.LotId, typeof(FinancingOrganizationLot));

            // The view is logged with both the lot id and the lot number shown in the note.
            var workflow = new ActionWorkflow
            {
                FinancingOrganizationLotId = commit.LotId,
                Note = string.Format("FinancingOrganizationCommit:Nomenclature:GetById: Преглед на финансираща организация чрез nomenclature-select с номер {0}", commit.Lot.Number)
            };
            actionWorkflowService.Create(workflow);
            return Ok(commit);
        }

        [Route("")]
        public IHttpActionResult Get(string textFilter = null)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = string.Format("FinancingOrganizationCommit:Nomenclature:GetAll: Преглед на финансиращи организации чрез nomenclature-select")
            };
            actionWorkflowService.Create(workflow);

            // Starts always-true so each And below only narrows it. With an internal user and no
            // filter, every commit passes on to the state filter.
            var predicate = AbInfrastructure.EntityData.Linq.PredicateBuilder.True<FinancingOrganizationCommit>();

            if (userContext.IsPublicUser)
            {
                // The captured list becomes an IN condition on LotId in the SQL. An empty list
                // leaves the public user with no results.
                var ids = lotUserService.GetAuthorizedLotIds(typeof(FinancingOrganizationLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // char.IsDigit picks the branch, so "12a" is searched as a name while "12" is
                // searched as a number.
                if (textFilter.All(char.IsDigit))
                {
                    // This is a substring match on the number's text, not equality: the filter
                    // "12" matches lots 12, 112 and 1200. StringConvert produces the text on the
                    // SQL side.
                    predicate = predicate.And(e => SqlFunctions.StringConvert((double?)e.Lot.Number)
                        .Contains(textFilter));
                }
                else
                {
                    // Case-insensitive substring match with both sides trimmed and lower-cased: "
                    // fund " finds "Science Fund".
                    predicate = predicate.And(e => e.FinancingOrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(
                        textFilter.Trim().ToLower()));
                }
            }

            // This state set includes PendingCommit but not Modification, unlike Get(id). Results
            // are sorted by organization name and returned unpaged.
            var result = context.FinancingOrganizationCommits
                .Include(e => e.FinancingOrganizationBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(predicate)
                .Where(e => e.State == RisModule.Register.RegisterCommitState.Registered ||
                e.State == RisModule.Register.RegisterCommitState.PendingCommit ||
                e.State == RisModule.Register.RegisterCommitState.Registration)
                .OrderBy(e => e.FinancingOrganizationBasicPart.Entity.Name)
                .ToList();

            return Ok(result);
        }

        [Route("MultiSelect")]
        public IHttpActionResult GetMultiSelect(string textFilter = null, int limit = 10, int offset = 0)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = string.Format("FinancingOrganizationCommit:MultiNomenclature:GetAll: Преглед на финансиращи организации чрез multi-nomenclature-select")
            };
            actionWorkflowService.Create(workflow);

            var predicate = PredicateBuilder.True<FinancingOrganizationCommit>();

            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(FinancingOrganizationLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                if (textFilter.All(char.IsDigit))
                {
                    // This is an exact match, unlike the plain list action: "12" finds only lot
                    // 12. A digit string beyond int range makes int.Parse throw OverflowException.
                    int textFilterNumber = int.Parse(textFilter);
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    predicate = predicate.And(e => e.FinancingOrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(
                     textFilter.Trim().ToLower()));
                }
            }

            var query = context.FinancingOrganizationCommits
                .Include(e => e.FinancingOrganizationBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(predicate)
                .Where(e => e.State == RisModule.Register.RegisterCommitState.Registered ||
                e.State == RisModule.Register.RegisterCommitState.PendingCommit ||
                 e.State == RisModule.Register.RegisterCommitState.Registration);

            // Paged by LotId descending: limit 10 with offset 20 returns the 21st to 30th commits.
            // AsNoTracking keeps the returned entities out of the context's change tracker.
            var commits = query.OrderByDescending(e => e.LotId)
                .Skip(offset)
                .Take(limit)
                .AsNoTracking()
                .ToList();

            // TotalCount runs a separate count over the same filtered query without Skip and Take,
            // so the client can page through all matches.
            var dto = new AbInfrastructure.EntityData.Models.SearchResultDto<FinancingOrganizationCommit>
            {
                TotalCount = query.Count(),
                Result = commits.ToList()
            };

            return Ok(dto);
        }
    }
}
