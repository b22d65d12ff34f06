/*
 * Part wrapper for OrganizationOther whose aggregate query loads only the wrapped entity itself,
 * because this part includes no further navigation properties.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
    public class OrganizationOtherPart : SinglePart<OrganizationOther>, IEntityIncludes<OrganizationOtherPart>
    {
        public IQueryable<OrganizationOtherPart> GetAggregateRootIncludes(IDbContext context) =>
            context.Set<OrganizationOtherPart>().AsQueryable()
               .Include(t => t.Entity);
    }
}
