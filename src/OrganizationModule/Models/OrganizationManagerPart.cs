/*
 * Wraps an OrganizationManager entity as a part; GetAggregateRootIncludes returns the part set
 * with its Entity eager-loaded in the same query.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationManagerPart : Part<OrganizationManager>, IEntityIncludes<OrganizationManagerPart>
	{
		public IQueryable<OrganizationManagerPart> GetAggregateRootIncludes(IDbContext context)
		{
			return context.Set<OrganizationManagerPart>().AsQueryable()
				.Include(t => t.Entity);
		}
	}
}
