/*
 * Single part for correspondence data. Its includes query loads the four location lookups through
 * Entity. Naming those nested paths also loads Entity itself, so it needs no separate Include.
 */
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public class FinancingOrganizationCorrespondencePart : SinglePart<FinancingOrganizationCorrespondence>,
        IEntityIncludes<FinancingOrganizationCorrespondencePart>
    {
        public IQueryable<FinancingOrganizationCorrespondencePart> GetAggregateRootIncludes(IDbContext context)
        {
            var query = context.Set<FinancingOrganizationCorrespondencePart>().AsQueryable()
                .Include(t => t.Entity.Country)
                .Include(t => t.Entity.District)
                .Include(t => t.Entity.Municipality)
                .Include(t => t.Entity.Settlement);

            return query;
        }
    }
}
