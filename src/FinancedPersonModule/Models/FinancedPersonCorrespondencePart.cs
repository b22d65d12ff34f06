/*
 * Single-part wrapper around FinancedPersonCorrespondence. GetAggregateRootIncludes returns a
 * parts query that eagerly loads the entity with its country, district, municipality and
 * settlement, so address names arrive without further queries.
 */
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Models;
using AbInfrastructure.Register;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonCorrespondencePart : SinglePart<FinancedPersonCorrespondence>, IEntityIncludes<FinancedPersonCorrespondencePart>
    {
        public IQueryable<FinancedPersonCorrespondencePart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedPersonCorrespondencePart>().AsQueryable()
                .Include(t => t.Entity.Country)
                .Include(t => t.Entity.District)
                .Include(t => t.Entity.Municipality)
                .Include(t => t.Entity.Settlement);
        }
    }
}
