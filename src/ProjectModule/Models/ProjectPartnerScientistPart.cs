/*
 * Wraps the partner scientist entity as a part; GetAggregateRootIncludes returns the part set with
 * Include on Entity, so each part is loaded together with its entity.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectPartnerScientistPart : Part<ProjectPartnerScientist>, IEntityIncludes<ProjectPartnerScientistPart>
    {
        public IQueryable<ProjectPartnerScientistPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ProjectPartnerScientistPart>().AsQueryable().Include(t => t.Entity);
        }
    }
}
