/*
 * Wrapper for a FinancedPersonFinancing entity. It derives from Part rather than SinglePart, since
 * a commit holds many of these. Its includes load each research-area link with its ResearchArea.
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
    public class FinancedPersonFinancingPart : Part<FinancedPersonFinancing>, IEntityIncludes<FinancedPersonFinancingPart>
    {
        public IQueryable<FinancedPersonFinancingPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedPersonFinancingPart>().AsQueryable()
                .Include(t => t.Entity.FinancedPersonFinancingResearchAreas.Select(e => e.ResearchArea));
        }
    }
}
