/*
 * Commit part wrapping one PurposeFinancingInformation. Its include query loads the wrapped entity
 * together with both its budget and institutional distribution collections. A part read through it
 * therefore comes back with every distribution line attached rather than empty lists.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Nomenclatures;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.PurposeModule.Models
{
    public class PurposeFinancingInformationPart : SinglePart<PurposeFinancingInformation>, IEntityIncludes<PurposeFinancingInformationPart>
	{
		public IQueryable<PurposeFinancingInformationPart> GetAggregateRootIncludes(IDbContext context)
		{
			return context.Set<PurposeFinancingInformationPart>()
				.AsQueryable()
				.Include(t => t.Entity.PurposeBudgetDistributions)
				.Include(t => t.Entity.PurposeInstitutionalDistributions);
		}
	}
}
