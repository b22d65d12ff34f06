/*
 * Part wrapper for OrganizationBasic whose aggregate query eagerly loads the wrapped entity along
 * with its OrganizationType, so readers can use that type without another lookup.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
    public class OrganizationBasicPart : SinglePart<OrganizationBasic>, IEntityIncludes<OrganizationBasicPart>
    {
        public IQueryable<OrganizationBasicPart> GetAggregateRootIncludes(IDbContext context) =>
            context.Set<OrganizationBasicPart>().AsQueryable()
               .Include(t => t.Entity.OrganizationType);
    }
}
