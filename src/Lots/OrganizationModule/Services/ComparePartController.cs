/*
 * Web API endpoints that compare a modified organization part against its counterpart in the lot's
 * current commit and return field-level entries for display. Each action loads the modified part
 * by id, reads its commit's lot, takes the one commit for that lot in Final or Accepted state, and
 * finds the part with the same InitialPartId in that commit. PartCompareService.CompareObjects
 * then pairs the two entities' values. Both actions post-process those pairs in the same way:
 * foreign-key entries are swapped for navigation property values, and dates become day/month/year
 * strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Http;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.OrganizationModule;
using HistoryState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Lots.OrganizationModule.Services
{
    /// <summary>
    /// Every action requires an authenticated caller, and routes are rooted at api/ComparePart.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/ComparePart")]
    public class ComparePartController : ApiController
    {
        private readonly PartCompareService partCompareService;
        private readonly RisDbContext dbContext;

        public ComparePartController(PartCompareService partCompareService, RisDbContext dbContext)
        {
            this.partCompareService = partCompareService;
            this.dbContext = dbContext;
        }

        [Route("OrganizationSpeciality/{partId:int}")]
        [HttpGet]
        public IHttpActionResult CompareSpeciality(int partId, string edQualification)
        {
            // The qualification filter splits parts into two groups. With edQualification
            // "doctor", only entities whose qualification alias is "doctor" match. With any other
            // value, entities with a non-doctor alias or no qualification id match.
            var modifiedPart = new OrganizationSpecialityPart().GetAggregateRootIncludes(dbContext).
                   SingleOrDefault(e => e.Id == partId && (edQualification == "doctor" ? e.Entity.EducationalQualification.Alias == edQualification : e.Entity.EducationalQualification.Alias != "doctor" || e.Entity.EducationalQualificationId == null));

            var lotId = dbContext.OrganizationCommits.Single(s => s.Id == modifiedPart.CommitId).LotId;

            // Single requires exactly one Final or Accepted commit for the lot, and throws if
            // there are none or several.
            var actualCommit = new OrganizationCommit().GetAggregateRootIncludes(dbContext)
                .Single(s => s.LotId == lotId && (s.State == HistoryState.Final || s.State == HistoryState.Accepted));

            // The counterpart must share InitialPartId, belong to the actual commit and pass the
            // same qualification filter, so doctor parts are compared only with doctor parts.
            var chk = new OrganizationSpecialityPart().GetAggregateRootIncludes(dbContext).
                SingleOrDefault(e => e.InitialPartId == modifiedPart.InitialPartId && e.CommitId == actualCommit.Id && (edQualification == "doctor" ? e.Entity.EducationalQualification.Alias == edQualification : e.Entity.EducationalQualification.Alias != "doctor" || e.Entity.EducationalQualificationId == null));

            // No matching part in the actual commit gives 404 rather than a partial comparison.
            if (chk == null)
                return NotFound();

            var comparation = partCompareService.CompareObjects(modifiedPart.Entity, chk.Entity);

            var result = new List<KeyValuePair<string, System.Tuple<object, object>>>();

            foreach (var r in comparation)
            {
                if (r.Key.EndsWith("Id"))
                {
                    // Strips the trailing "Id" to get the navigation name, e.g.
                    // "EducationalQualificationId" becomes "EducationalQualification".
                    var navigationPropertyName = r.Key.Remove(r.Key.Length - 2, 2);

                    // If the entity has no property with that name, the entry is dropped. For
                    // example, the key "Id" yields an empty name that matches nothing.
                    var prop = modifiedPart.Entity.GetType().GetProperties().SingleOrDefault(s => s.Name.Equals(navigationPropertyName));

                    // The entry keeps the navigation name and pairs the related objects from both
                    // entities instead of the raw ids.
                    if (prop != null)
                        result.Add(new KeyValuePair<string, System.Tuple<object, object>>(navigationPropertyName, new System.Tuple<object, object>(prop.GetValue(modifiedPart.Entity, null), prop.GetValue(chk.Entity, null))));
                }
                else
                {
                    // A boxed DateTime passes "is DateTime?". When both values are null this test
                    // fails, and the pair is passed through unchanged.
                    if (r.Value.Item1 is System.DateTime? || r.Value.Item2 is System.DateTime?)
                    {
                        var ds = r.Value.Item1 == null ? default(System.DateTime?) : (System.DateTime?)r.Value.Item1;
                        var chs = r.Value.Item2 == null ? default(System.DateTime?) : (System.DateTime?)r.Value.Item2;
                        // Dates are sent as day/month/year strings; the "/" separator follows the
                        // current culture. A null side stays null.
                        result.Add(new KeyValuePair<string, System.Tuple<object, object>>(r.Key, new System.Tuple<object, object>(ds.HasValue ? ds.Value.ToString("dd/MM/yyyy") : null, chs.HasValue ? chs.Value.ToString("dd/MM/yyyy") : null)));
                    }
                    else
                    {
                        // All other values are returned exactly as the comparison produced them.
                        result.Add(r);
                    }
                }
            }

            return Ok(result);
        }
      
        /// <summary>
        /// Same flow as CompareSpeciality, without the qualification filter on either lookup.
        /// </summary>
        [Route("OrganizationAccreditedResearchArea/{partId:int}")]
        [HttpGet]
        public IHttpActionResult CompareAccreditedResearchArea(int partId)
        {
            var modifiedPart = new OrganizationAccreditedResearchAreaPart().GetAggregateRootIncludes(dbContext).
                   SingleOrDefault(e => e.Id == partId);

            var lotId = dbContext.OrganizationCommits.Single(s => s.Id == modifiedPart.CommitId).LotId;

            var actualCommit = new OrganizationCommit().GetAggregateRootIncludes(dbContext)
                .Single(s => s.LotId == lotId && (s.State == HistoryState.Final || s.State == HistoryState.Accepted));

            // Counterpart lookup uses only InitialPartId and the actual commit id.
            var chk = new OrganizationAccreditedResearchAreaPart().GetAggregateRootIncludes(dbContext).
                SingleOrDefault(e => e.InitialPartId == modifiedPart.InitialPartId && e.CommitId == actualCommit.Id);

            if (chk == null)
                return NotFound();

            var comparation = partCompareService.CompareObjects(modifiedPart.Entity, chk.Entity);

            var result = new List<KeyValuePair<string, System.Tuple<object, object>>>();

            foreach (var r in comparation)
            {
                if (r.Key.EndsWith("Id"))
                {
                    var navigationPropertyName = r.Key.Remove(r.Key.Length - 2, 2);

                    var prop = modifiedPart.Entity.GetType().GetProperties().SingleOrDefault(s => s.Name.Equals(navigationPropertyName));

                    if (prop != null)
                        result.Add(new KeyValuePair<string, System.Tuple<object, object>>(navigationPropertyName, new System.Tuple<object, object>(prop.GetValue(modifiedPart.Entity, null), prop.GetValue(chk.Entity, null))));
                }
                else
                {
                    if (r.Value.Item1 is System.DateTime? || r.Value.Item2 is System.DateTime?)
                    {
                        var ds = r.Value.Item1 == null ? default(System.DateTime?) : (System.DateTime?)r.Value.Item1;
                        var chs = r.Value.Item2 == null ? default(System.DateTime?) : (System.DateTime?)r.Value.Item2;
                        result.Add(new KeyValuePair<string, System.Tuple<object, object>>(r.Key, new System.Tuple<object, object>(ds.HasValue ? ds.Value.ToString("dd/MM/yyyy") : null, chs.HasValue ? chs.Value.ToString("dd/MM/yyyy") : null)));
                    }
                    else
                    {
                        result.Add(r);
                    }
                }
            }

            return Ok(result);
        }
    }
}
