/*
 * Wraps FinancedOrganizationCorrespondence as a commit's single correspondence part. Its include
 * query loads the country, district, municipality and settlement navigations. Because each path
 * runs through Entity, the entity itself is loaded too, and a null location id simply leaves that
 * navigation null.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationCorrespondencePart : SinglePart<FinancedOrganizationCorrespondence>, IEntityIncludes<FinancedOrganizationCorrespondencePart>
    {
        public IQueryable<FinancedOrganizationCorrespondencePart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedOrganizationCorrespondencePart>().AsQueryable()
                .Include(t => t.Entity.Country)
                .Include(t => t.Entity.District)
                .Include(t => t.Entity.Municipality)
                .Include(t => t.Entity.Settlement);
        }
    }
}
