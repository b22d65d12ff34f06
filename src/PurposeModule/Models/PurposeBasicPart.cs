/*
 * Commit part wrapping one PurposeBasic. Its include query loads the wrapped entity, so a part
 * read through it arrives with its data already filled in.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.PurposeModule.Models
{
    public class PurposeBasicPart : SinglePart<PurposeBasic>, IEntityIncludes<PurposeBasicPart>
	{
		public IQueryable<PurposeBasicPart> GetAggregateRootIncludes(IDbContext context)
		{
			return context.Set<PurposeBasicPart>().AsQueryable()
				.Include(t => t.Entity);
		}
	}
}
