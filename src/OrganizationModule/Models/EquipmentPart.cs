/*
 * Wraps an Equipment entity as a part; GetAggregateRootIncludes returns the part set with its
 * Entity eager-loaded, so callers get the equipment data in one query.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
	public class EquipmentPart : Part<Equipment>, IEntityIncludes<EquipmentPart>
	{
		public IQueryable<EquipmentPart> GetAggregateRootIncludes(IDbContext context)
		{
			return context.Set<EquipmentPart>().AsQueryable()
				.Include(t => t.Entity);
		}
	}
}
