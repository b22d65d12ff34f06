/*
 * Single-part wrapper around FinancedPersonOther. GetAggregateRootIncludes returns a parts query
 * that eagerly loads the entity's research-area links, each with its ResearchArea.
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
    public class FinancedPersonOtherPart : SinglePart<FinancedPersonOther>, IEntityIncludes<FinancedPersonOtherPart>
    {
        public IQueryable<FinancedPersonOtherPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedPersonOtherPart>().AsQueryable()
                .Include(t => t.Entity.FinancedPersonOtherResearchAreas.Select(e => e.ResearchArea));
        }
    }
}
