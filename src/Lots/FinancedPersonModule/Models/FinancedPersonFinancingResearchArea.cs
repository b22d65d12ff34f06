/*
 * Links a financed person financing record, by FinancedPersonFinancingId, to a research area; the
 * nullable ResearchAreaId lets the link have none.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Lots.FinancedPersonModule.Models
{
	public class FinancedPersonFinancingResearchArea : Entity
	{
		public int FinancedPersonFinancingId { get; set; }

		public int? ResearchAreaId { get; set; }

		[SkipUpdate]
		public ResearchArea ResearchArea { get; set; }

		public FinancedPersonFinancingResearchArea()
		{
		}
	}
}
