/*
 * Part wrapper for OrganizationAdditional whose aggregate query eagerly loads the entity's KidCode
 * and ResearchArea link collections, each with its linked item, so callers get the full aggregate
 * in one query.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
    public class OrganizationAdditionalPart : SinglePart<OrganizationAdditional>, IEntityIncludes<OrganizationAdditionalPart>
    {
        public IQueryable<OrganizationAdditionalPart> GetAggregateRootIncludes(IDbContext context) =>
            context.Set<OrganizationAdditionalPart>().AsQueryable()
               .Include(t => t.Entity.OrganizationKidCodes.Select(e => e.KidCode))
               .Include(t => t.Entity.OrganizationResearchAreas.Select(e => e.ResearchArea));
    }
}
