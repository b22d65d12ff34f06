/*
 * Links a complex commit to its correspondence entity and provides the query for loading parts
 * with the entity's country, district, municipality and settlement, so the address lookups come
 * back with the part.
 */
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.ComplexModule.Models
{
    public class ComplexCorrespondencePart : SinglePart<ComplexCorrespondence>,
        IEntityIncludes<ComplexCorrespondencePart>
    {
        public IQueryable<ComplexCorrespondencePart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ComplexCorrespondencePart>().AsQueryable()
                .Include(t => t.Entity.Country)
                .Include(t => t.Entity.District)
                .Include(t => t.Entity.Municipality)
                .Include(t => t.Entity.Settlement);
        }
    }
}
