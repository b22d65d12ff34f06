/*
 * Part wrapper for OrganizationCorrespondence whose aggregate query eagerly loads Country,
 * District, Municipality and Settlement on the wrapped entity. The query has no filter, so callers
 * add their own Where clause.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
    public class OrganizationCorrespondencePart : SinglePart<OrganizationCorrespondence>, IEntityIncludes<OrganizationCorrespondencePart>
    {
        public IQueryable<OrganizationCorrespondencePart> GetAggregateRootIncludes(IDbContext context) =>
            context.Set<OrganizationCorrespondencePart>().AsQueryable()
                .Include(t => t.Entity.Country)
                .Include(t => t.Entity.District)
                .Include(t => t.Entity.Municipality)
                .Include(t => t.Entity.Settlement);
    }
}
