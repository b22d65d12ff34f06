/*
 * Single part holding the organization's basic data. Its includes query loads only the wrapped
 * Entity, which is everything this part references.
 */
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    /// <summary>
    /// Част с Основна информация за финансиращи организации
    /// </summary>
    public class FinancingOrganizationBasicPart : SinglePart<FinancingOrganizationBasic>,
        IEntityIncludes<FinancingOrganizationBasicPart>
    {
        /// <summary>
        /// Returns a query, not results, so callers can still filter it before it runs.
        /// </summary>
        public IQueryable<FinancingOrganizationBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            var query = context.Set<FinancingOrganizationBasicPart>().AsQueryable()
                .Include(t => t.Entity);

            return query;
        }
    }
}
