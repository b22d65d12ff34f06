/*
 * Answers the public search queries by handing almost every call, with its arguments unchanged, to
 * another IPublicLotService, and runs only the complex search itself against RisDbContext.
 * GetComplexes uses the generic GetCommits, which applies the state rule, the filter's predicate,
 * ordering and Offset/Limit paging. For a page of complexes it then groups their organization
 * parts by the organization and financing organization lot ids they reference. It loads the actual
 * commits for those lots in one query per kind and attaches each commit to every part pointing at
 * its lot. On the count path it only counts and loads nothing further.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using Dapper;
using LanriZa.Portal.PublicSearch.RasDtos;
using LanriZa.CompetitionModule.Dtos;
using LanriZa.CompetitionModule.Models;
using LanriZa.ComplexModule.Dtos;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancedOrganizationModule.Dtos;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Dtos;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Dtos;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.IndicatorsModule.Dtos;
using LanriZa.IndicatorsModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Dtos;
using LanriZa.ProgramModule.Dtos;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Dtos;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Dtos;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Dtos;
using LanriZa.ResultModule.Models;
using LanriZa.ScientistModule.Dtos;

namespace LanriZa.Portal.PublicSearch.Services
{
    using LanriZa.Portal.PublicSearch.RasDtos;

    public class EfPublicLotService : IPublicLotService
    {
        private readonly RisDbContext context;
        /// <summary>
        /// Inner implementation that receives every call except GetComplexes unchanged, including
        /// the hasOnlyTotalCount flag.
        /// </summary>
        private readonly IPublicLotService publicLotService;

        public EfPublicLotService(RisDbContext context, IPublicLotService publicLotService)
        {
            this.context = context;
            this.publicLotService = publicLotService;
        }
            
        /// <summary>
        /// Passed straight to the inner service; no database access happens here.
        /// </summary>
        public int GetActualCommit(int lotId, Type commitType )
        {
            return publicLotService.GetActualCommit(lotId, commitType );
        }

        public (IEnumerable<CompetitionCommit> results, int? totalCount) GetCompetitions(CompetitionFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetCompetitions(filter, hasOnlyTotalCount );
        }

        public (IEnumerable<ComplexCommit> results, int? totalCount) GetComplexes(ComplexFilterDto filter, bool hasOnlyTotalCount = false )
        {
            // Complexes are ordered by the name on their basic part; on the count path results is
            // the unordered, unpaged query rather than a list.
            var results = GetCommits(filter,
                c => c.ComplexBasicPart.Entity.Name,
                hasOnlyTotalCount);

            if (hasOnlyTotalCount )
            {
                // The results slot is default (null) and the count covers every matching commit,
                // ignoring Offset and Limit: a filter matching 42 commits with Limit 10 returns
                // (null, 42).
                return (results: default, results.Count());
            }

            // Flattens the organization parts of every complex on the page into one materialized
            // list, reused for both the organization and the financing organization grouping
            // below.
            var complexOrganizationParts = results.SelectMany(c => c.ComplexOrganizationParts).ToList();

            // Maps an organization lot id to every ComplexOrganization that references it, so one
            // loaded commit can be handed to all of them: two parts pointing at lot 7 give the
            // entry 7 with two items.
            var complexOrganizationCommits = new Dictionary<int, List<ComplexOrganization>>();

            // Parts with no OrganizationLotId are left out and keep whatever OrganizationCommit
            // they already had.
            complexOrganizationParts
                .Where(co => co.Entity.OrganizationLotId.HasValue)
                .ToList()
                .ForEach(co =>
                {
                    // The first part seen for a lot creates its list; later parts for the same lot
                    // append to it.
                    if (!complexOrganizationCommits.ContainsKey(co.Entity.OrganizationLotId.Value))
                    {
                        complexOrganizationCommits.Add(co.Entity.OrganizationLotId.Value, new List<ComplexOrganization>());
                    }
                    complexOrganizationCommits[co.Entity.OrganizationLotId.Value].Add(co.Entity);
                });

            // The actual commit, also while a modification of it is open.
            context.OrganizationCommits
                .Include(t => t.Lot)
                .Include(e => e.OrganizationBasicPart.Entity)
                .Where(c => c.State == CommitState.Actual || c.State == CommitState.ActualWithModification)
                .Where(c => complexOrganizationCommits.Keys.Contains(c.LotId))
                .ToList()
                .ForEach(c =>
                {
                    // The lookup always finds a list because the query was limited to the
                    // dictionary's keys; if a lot has more than one matching commit, the last one
                    // loaded overwrites the earlier ones.
                    foreach (var complexOrganization in complexOrganizationCommits[c.LotId])
                    {
                        // Sets the commit on the in-memory entity only; nothing in this method
                        // saves changes, and the parts came from a no-tracking query.
                        complexOrganization.OrganizationCommit = c;
                    }
                });

            // Second grouping, keyed by FinancingOrganizationLotId; a part with both lot ids
            // appears in both dictionaries and receives both commits.
            var complexFinancingOrganizationCommits = new Dictionary<int, List<ComplexOrganization>>();

            complexOrganizationParts
                .Where(co => co.Entity.FinancingOrganizationLotId.HasValue)
                .ToList()
                .ForEach(co =>
                {
                    if (!complexFinancingOrganizationCommits.ContainsKey(co.Entity.FinancingOrganizationLotId.Value))
                    {
                        complexFinancingOrganizationCommits.Add(co.Entity.FinancingOrganizationLotId.Value, new List<ComplexOrganization>());
                    }
                    complexFinancingOrganizationCommits[co.Entity.FinancingOrganizationLotId.Value].Add(co.Entity);
                });

            // Loads the financing organization commits in the same two states for all grouped lot
            // ids in one query, including each commit's lot and basic part.
            context.FinancingOrganizationCommits
                .Include(t => t.Lot)
                .Include(t => t.FinancingOrganizationBasicPart.Entity)
                .Where(c => c.State == CommitState.Actual || c.State == CommitState.ActualWithModification)
                .Where(c => complexFinancingOrganizationCommits.Keys.Contains(c.LotId))
                .ToList()
                .ForEach(c =>
                {
                    foreach (var complexOrganization in complexFinancingOrganizationCommits[c.LotId])
                    {
                        complexOrganization.FinancingOrganizationCommit = c;
                    }
                });

            // totalCount is left null on the page path; callers get the total from a separate call
            // with hasOnlyTotalCount set.
            return (results: results, default);
        }

        public (IEnumerable<FinancedOrganizationCommit> results, int? totalCount) GetFinancedOrganizations(FinancedOrganizationFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetFinancedOrganizations(filter, hasOnlyTotalCount );
        }

        public (IEnumerable<FinancedPersonCommit> results, int? totalCount) GetFinancedPeople(FinancedPersonFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetFinancedPeople(filter, hasOnlyTotalCount );
        }

        public (IEnumerable<FinancingOrganizationCommit> results, int? totalCount) GetFinancingOrganizations(FinancingOrganizationFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetFinancingOrganizations(filter, hasOnlyTotalCount );
        }

        public IEnumerable<IndicatorReport> GetIndicators()
        {
            return publicLotService.GetIndicators();
        }

        public (IEnumerable<OrganizationCommit> results, int? totalCount) GetOrganizations(OrganizationFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetOrganizations(filter, hasOnlyTotalCount );
        }

        public (IEnumerable<ProgramCommit> results, int? totalCount) GetPrograms(ProgramFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetPrograms(filter, hasOnlyTotalCount);
        }

        public (IEnumerable<ProjectCommit> results, int? totalCount) GetProjects(ProjectFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetProjects(filter, hasOnlyTotalCount );
        }

        public (IEnumerable<PurposeCommit> results, int? totalCount) GetPurposes(PurposeFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetPurposes(filter, hasOnlyTotalCount );
        }

        public (IEnumerable<ResultCommit> results, int? totalCount) GetResults(ResultFilterDto filter, bool hasOnlyTotalCount = false )
        {
            return publicLotService.GetResults(filter, hasOnlyTotalCount );
        }

        /// <summary>
        /// Awaits the inner service's scientist search and returns its result unchanged.
        /// </summary>
        public async Task<SearchResultDto<ScientistCommitFromRasDto>> GetScientists(ScientistFilterDto filter)
        {
            return await publicLotService.GetScientists(filter);
        }

        /// <summary>
        /// Shared query for actual commits (also under modification) matching the filter; on the count path the
        /// unordered, unpaged query is returned so the caller's Count runs in the database.
        /// </summary>
        private IEnumerable<TCommit> GetCommits<TCommit>(
            IFilter<TCommit> filter,
            Expression<Func<TCommit, object>> orderByExpression,
            bool hasOnlyTotalCount = false) where TCommit : Commit, IEntityIncludes<TCommit>, new()
        {
            // An expression rather than a delegate, so Entity Framework can turn the filter into
            // part of the SQL WHERE clause.
            Expression<Func<TCommit, bool>> predicate = filter.GetPredicate();

            // A throwaway TCommit, allowed by the new() constraint, only supplies
            // GetAggregateRootIncludes, which builds the base query with the aggregate's includes
            // from this context.
            var query = new TCommit().GetAggregateRootIncludes(context)
                .Where(c => c.State == CommitState.Actual || c.State == CommitState.ActualWithModification)
                .Where(predicate)
                .AsNoTracking();

            // Returning before OrderBy, Skip and Take leaves the query unordered and covering
            // every match.
            if (hasOnlyTotalCount)
            {
                return query;
            }

            // Entity Framework needs an ordered query before Skip; with Offset 20 and Limit 10
            // this yields the 21st to 30th commits by the order key, and ToList runs the query
            // once so GetComplexes can enumerate the list repeatedly.
            return query
                .OrderBy(orderByExpression)
                .Skip(filter.Offset)
                .Take(filter.Limit)
                .AsNoTracking()
                .ToList();
        }
    }
}
