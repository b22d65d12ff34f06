/*
 * Exposes financing information as a single part of an organization; the query eager-loads both
 * nomenclature navigations, and in Entity Framework these include paths also load the intermediate
 * Entity.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationFinancingInformationPart : SinglePart<OrganizationFinancingInformation>, IEntityIncludes<OrganizationFinancingInformationPart>
	{
		public IQueryable<OrganizationFinancingInformationPart> GetAggregateRootIncludes(IDbContext context)
		{
			return context.Set<OrganizationFinancingInformationPart>().AsQueryable()
				.Include(e => e.Entity.ManagementType)
				.Include(e => e.Entity.OwnershipType);
		}
	}
}
