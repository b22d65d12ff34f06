/*
 * Links a financed organization financing record, by FinancedOrganizationFinancingId, to a
 * research area; ResearchAreaId is nullable, so the link may have none.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Nomenclatures.Models;




namespace LanriZa.Lots.FinancedOrganizationModule.Models.Parts
{
	public class FinancedOrganizationFinancingResearchArea : Entity
	{
		public int FinancedOrganizationFinancingId { get; set; }

		public int? ResearchAreaId { get; set; }

		[SkipUpdate]
		public ResearchArea ResearchArea { get; set; }




		public FinancedOrganizationFinancingResearchArea()
		{
		}
	}
}
