/*
 * Single part wrapping the organization's creation, change and termination acts. Its includes
 * query loads only the wrapped Entity.
 */
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public class FinancingOrganizationOtherPart : SinglePart<FinancingOrganizationOther>,
        IEntityIncludes<FinancingOrganizationOtherPart>
    {
        /// <summary>
        /// Returns an unexecuted query that callers can extend.
        /// </summary>
        public IQueryable<FinancingOrganizationOtherPart> GetAggregateRootIncludes(IDbContext context)
        {
            var query = context.Set<FinancingOrganizationOtherPart>().AsQueryable()
                .Include(t => t.Entity);

            return query;
        }
    }
}
