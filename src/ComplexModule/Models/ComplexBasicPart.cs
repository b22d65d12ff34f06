/*
 * Links a complex commit to its single basic entity and provides the query for loading such parts
 * with the entity's area of activity, which CancelModification uses.
 */
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.Lots.ComplexModule.Nomenclatures.Models;

namespace LanriZa.ComplexModule.Models
{
    public class ComplexBasicPart : SinglePart<ComplexBasic>, IEntityIncludes<ComplexBasicPart>
    {
        public IQueryable<ComplexBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ComplexBasicPart>().AsQueryable().Include(t => t.Entity.AreaOfActivity);
        }
    }
}
