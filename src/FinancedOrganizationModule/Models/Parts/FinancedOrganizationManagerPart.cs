/*
 * Wraps one FinancedOrganizationManager as an entry in a commit's manager collection, linked to
 * the commit by CommitId. Its include query eager-loads the wrapped Entity.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationManagerPart : Part<FinancedOrganizationManager>, IEntityIncludes<FinancedOrganizationManagerPart>
    {
        public IQueryable<FinancedOrganizationManagerPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedOrganizationManagerPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
