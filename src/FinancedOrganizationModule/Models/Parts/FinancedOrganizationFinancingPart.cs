/*
 * Wraps one FinancedOrganizationFinancing as an entry in a commit's financing collection, linked
 * by CommitId. Its include query loads each research-area link together with its ResearchArea,
 * which the commit-level include does not reach.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationFinancingPart : Part<FinancedOrganizationFinancing>, IEntityIncludes<FinancedOrganizationFinancingPart>
    {
        public IQueryable<FinancedOrganizationFinancingPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedOrganizationFinancingPart>().AsQueryable()
                .Include(t => t.Entity.FinancedOrganizationFinancingResearchAreas.Select(e => e.ResearchArea));
        }
    }
}
