/*
 * Wraps FinancedOrganizationBasic as the single basic part of a commit. Its
 * GetAggregateRootIncludes query eager-loads the wrapped Entity, so a part read through it arrives
 * with its data instead of a null Entity.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationBasicPart : SinglePart<FinancedOrganizationBasic>, IEntityIncludes<FinancedOrganizationBasicPart>
    {
        public IQueryable<FinancedOrganizationBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedOrganizationBasicPart>().AsQueryable()
                .Include(t => t.Entity);
        }
    }
}
