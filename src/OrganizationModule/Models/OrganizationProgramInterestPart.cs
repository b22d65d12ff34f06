/*
 * Wraps an OrganizationProgramInterest as a part; Include loads the Entity only, so its NotMapped
 * ProgramCommit and ProgramPriorityPart are not filled by this query.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationProgramInterestPart : Part<OrganizationProgramInterest>, IEntityIncludes<OrganizationProgramInterestPart>
	{
		public IQueryable<OrganizationProgramInterestPart> GetAggregateRootIncludes(IDbContext context)
		{
			return context.Set<OrganizationProgramInterestPart>().AsQueryable()
				.Include(t => t.Entity);
		}
	}
}
