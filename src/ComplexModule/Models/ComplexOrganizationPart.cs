/*
 * Links a complex commit to one of its organization entities. A commit may hold many such parts,
 * and the include query loads only the entity itself.
 */
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.ComplexModule.Models
{
    public class ComplexOrganizationPart : Part<ComplexOrganization>, IEntityIncludes<ComplexOrganizationPart>
    {
        public IQueryable<ComplexOrganizationPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ComplexOrganizationPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
