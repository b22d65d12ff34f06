/*
 * Serves educational qualifications through two overridden queries that build the same filter:
 * active records only, an optional case-insensitive name substring match, and an optional alias
 * match or alias exclusion. Get orders by Id and pages only when a limit is given. GetSearchResult
 * orders by view order then Id, applies the offset on its own, and returns the page together with
 * the total count of matches.
 */
using LanriZa.Infrastructure.Linq;

namespace LanriZa
{
    using System;
    using System.Linq;
    using System.Web.Http;

    using LanriZa.Infrastructure;
    using LanriZa.Nomenclatures;

    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.EntityData.Nomenclature;

    /// <summary>
    /// Образовательные квалификации.
    /// </summary>
    [RoutePrefix("api/Nomenclature/EducationalQualification")]
    public class EducationalQualificationController : NomenclatureController<EducationalQualification>
    {
        public EducationalQualificationController(RisDbContext context, IViewOrderService<EducationalQualification> viewOrderService) 
            : base(context, viewOrderService) { }
        
        public override IHttpActionResult Get(
            string textFilter = null,
            int? limit = null,
            int? offset = null,
            bool getOnlyChild = false,
            int? organizationLotId = null,
            int? level = null,
            int? parentId = null,
            string alias = null,
            bool excludeAlias = false,
            NSIQualificationType? nsiQualificationType = null,
            int? groupModificationId = null)
        {
            // Starting from an always-true predicate lets each optional condition be ANDed on
            // without a special case for the first one.
            var predicate = PredicateBuilder.True<EducationalQualification>();
            predicate = predicate.And(e => e.IsActive);
            
            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Both sides are trimmed and lower-cased, so a filter of " Bach " matches a name
                // such as "Bachelor of Arts".
                predicate = predicate.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
            }

            if (!string.IsNullOrWhiteSpace(alias))
            {
                // excludeAlias flips the test: with alias "x", false keeps only records whose
                // trimmed, lower-cased Alias is "x", while true keeps every other record; with a
                // blank alias the flag does nothing.
                predicate = predicate.And(e => excludeAlias 
                                                    ? alias.Trim().ToLower() != e.Alias.Trim().ToLower() 
                                                    : alias.Trim().ToLower() == e.Alias.Trim().ToLower());
            }

            // This list is read through the inherited repository and ordered by Id alone, unlike
            // GetSearchResult, which uses the context and view order.
            var query = repository.OrderBy(e => e.Id).Where(predicate);

            // Offset only takes effect together with a limit: limit 10 with offset 20 returns
            // matches 21 to 30, but offset 20 with no limit returns every match.
            var result = limit != null 
                            ? query.Skip(offset ?? 0).Take(limit.Value).ToList() 
                            : query.ToList();

            return Ok(result);
        }

        public override SearchResultDto<EducationalQualification> GetSearchResult(
            string textFilter = null,
            int? limit = null,
            int? offset = null,
            string alias = null,
            bool excludeAlias = false)
        {
            var predicate = PredicateBuilder.True<EducationalQualification>();
            predicate = predicate.And(e => e.IsActive);
            
            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                predicate = predicate.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
            }

            if (!string.IsNullOrWhiteSpace(alias))
            {
                predicate = predicate.And(e => excludeAlias 
                                                    ? alias.Trim().ToLower() != e.Alias.Trim().ToLower() 
                                                    : alias.Trim().ToLower() == e.Alias.Trim().ToLower());
            }

            // AsNoTracking keeps the results out of the change tracker; Id breaks ties between
            // equal ViewOrder values so pages stay stable.
            var collections = context.Set<EducationalQualification>()
                .AsNoTracking()
                .Where(predicate)
                .OrderBy(e => e.ViewOrder)
                .ThenBy(e => e.Id);

            // Here offset applies even without a limit: offset 20 alone skips the first 20 matches
            // and returns the rest.
            var page = limit != null
                            ? collections.Skip(offset ?? 0).Take(limit.Value).ToList()
                            : collections.Skip(offset ?? 0).ToList();

            // Count runs as a separate query over the unpaged matches, so with 45 matches and
            // limit 10 TotalCount is 45 while Result holds 10 items.
            return new SearchResultDto<EducationalQualification> { TotalCount = collections.Count(), Result = page};
        }
    }
}
