/*
 * Single-part wrapper around a FinancedPersonBasic entity. GetAggregateRootIncludes returns a
 * query over the parts set that eagerly loads the entity together with its birth-place country,
 * gender, citizenship and birth-place settlement references.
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
    public class FinancedPersonBasicPart : SinglePart<FinancedPersonBasic>, IEntityIncludes<FinancedPersonBasicPart>
    {
        public IQueryable<FinancedPersonBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedPersonBasicPart>().AsQueryable()
                .Include(t => t.Entity.BirthPlaceCountry)
                .Include(t => t.Entity.Gender)
                .Include(t => t.Entity.Citizenship)
                .Include(t => t.Entity.BirthPlaceSettlement);
        }
    }
}
