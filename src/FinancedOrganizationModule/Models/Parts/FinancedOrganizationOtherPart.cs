/*
 * Wraps FinancedOrganizationOther as a commit's single other part, an optional one-to-one
 * dependent of the commit. Its include query eager-loads the wrapped Entity.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationOtherPart : SinglePart<FinancedOrganizationOther>, IEntityIncludes<FinancedOrganizationOtherPart>
    {
        public IQueryable<FinancedOrganizationOtherPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedOrganizationOtherPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
