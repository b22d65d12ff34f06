/*
 * Answers the competition pickers: one commit by id, a searchable list, and a paged multi-select
 * search. Every action checks read permission and writes an ActionWorkflow audit entry first. The
 * list actions then build a predicate with PredicateBuilder. That predicate can narrow public
 * users to their authorized lots, match digit-only text against lot numbers, and match other text
 * against the entity name. The results include CompetitionBasicPart.Entity and Lot.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule
{
    [RoutePrefix("api/CompetitionCommitNomenclature")]
    public class CompetitionCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public CompetitionCommitNomenclatureController(RisDbContext context, PermissionVerificator permissionVerificator, UserContext userContext, LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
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
            var commit = context.CompetitionCommits
                .Include(e => e.CompetitionBasicPart.Entity)
                .Include(e => e.Lot)
                .Single(e => e.Id == id);

            // The commit is loaded with both includes before the check, because the check needs
            // its LotId.
            this.permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(CompetitionLot));

            var workflow = new ActionWorkflow
            {
                CompetitionLotId = commit.LotId,
                Note = $"CompetitionCommit:Nomenclature:GetById:  Преглед на конкурс чрез nomenclature-select с номер {commit.Lot.Number}"
            };
            this.actionWorkflowService.Create(workflow);

            return Ok(commit);
        }

        /// <summary>
        /// getAllData defaults to true. A public user is limited to authorized lots only when the
        /// caller passes getAllData=false.
        /// </summary>
        [Route("")]
        public IHttpActionResult Get(int? organizationLotId = null, bool includeDeleted = false, string textFilter = null, int? limit = null, int? offset = null, bool getAllData = true)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "CompetitionCommit:Nomenclature:GetAll:  Преглед на конкурси чрез nomenclature-select"
            };
            this.actionWorkflowService.Create(workflow);

            var filterCondition = PredicateBuilder.True<CompetitionCommit>();

            if (this.userContext.IsPublicUser && getAllData == false)
            {
                var lotIds = this.lotUserService.GetAuthorizedLotIds(typeof(CompetitionLot));
                filterCondition = filterCondition.And(e => lotIds.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Text made only of digits is taken as an exact lot number, so "42" matches Number
                // 42 only. A digit string too large for int makes int.Parse throw.
                if (textFilter.All(char.IsDigit))
                {
                    var textFilterNumber = int.Parse(textFilter);
                    filterCondition = filterCondition.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    // Any other text is a case-insensitive substring match on the trimmed entity
                    // name. For example, " abc " matches a name containing "ABC".
                    filterCondition = filterCondition.And(e =>
                        e.CompetitionBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            var query = context.CompetitionCommits
                .Include(e => e.CompetitionBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(filterCondition)
                .Where(e => e.State == CommitState.Draft || e.State == CommitState.Commited || e.State == CommitState.ReturnedToDraft || (includeDeleted ? e.State == CommitState.Deleted : false))
                .Where(e => organizationLotId != null ? e.CompetitionBasicPart.Entity.FinancingOrganizationLotId == organizationLotId : true)
                .OrderBy(e => e.CompetitionBasicPart.Entity.Name);

            // Paging happens only when limit is given; offset then defaults to 0. Without limit,
            // every matching row is returned, ordered by entity name.
            if (limit.HasValue)
            {
                var items = query
                    .Skip(offset.HasValue ? offset.Value : 0)
                    .Take(limit.Value)
                    .AsNoTracking();
                // ToList runs the query first, and the Select then works in memory. It appends the
                // state name to Entity.Name with no separator added here. Because the Select is
                // lazy, this happens when the result is enumerated for the response. This method
                // calls no SaveChanges.
                var list = items.ToList()
                    .Select(e =>
                    {
                        e.CompetitionBasicPart.Entity.Name =
                            e.CompetitionBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                        return e;
                    });

                return Ok(list);
            }
            else
            {
                // Same as the paged branch, but over the whole query. These entities are tracked,
                // because AsNoTracking is not applied here.
                var items = query;
                var list = items.ToList()
                    .Select(e =>
                    {
                        e.CompetitionBasicPart.Entity.Name =
                            e.CompetitionBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                        return e;
                    });

                return Ok(list);
            }
        }

        [Route("MultiSelect")]
        public IHttpActionResult GetMultiSelect(string textFilter = null, int limit = 10, int offset = 0)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow
            {
                Note = "CompetitionCommit:MultiNomenclature:GetAll:  Преглед на конкурси чрез multi-nomenclature-select"
            };
            this.actionWorkflowService.Create(workflow);

            var filterCondition = PredicateBuilder.True<CompetitionCommit>();

            // Unlike the list action, public users are always limited to their authorized lots
            // here.
            if (this.userContext.IsPublicUser)
            {
                var lotIds = this.lotUserService.GetAuthorizedLotIds(typeof(CompetitionLot));
                filterCondition = filterCondition.And(e => lotIds.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                if (textFilter.All(char.IsDigit))
                {
                    // Digits match as a substring of the lot number converted to text. So "4"
                    // matches 4, 14, 40 or 400, unlike the exact match in the list action.
                    filterCondition = filterCondition.And(e => SqlFunctions.StringConvert((double)e.Lot.Number).Contains(textFilter));
                }
                else
                {
                    filterCondition =
                        filterCondition.And(e =>
                            e.CompetitionBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            var query = context.CompetitionCommits
                .Include(e => e.CompetitionBasicPart.Entity)
                .Include(e => e.Lot)
                .Where(filterCondition)
                .Where(e => e.State == CommitState.Draft || e.State == CommitState.Commited || e.State == CommitState.ReturnedToDraft);

            // Sorted by LotId descending, then paged with the defaults offset 0 and limit 10.
            // ToList runs the query immediately.
            var items = query
                .OrderByDescending(e => e.LotId)
                .Skip(offset)
                .Take(limit)
                .AsNoTracking()
                .ToList();

            var result = new SearchResultDto<CompetitionCommit>
            {
                TotalCount = query.Count(),
                Result = items
            };

            return Ok(result);
        }
    }
}
