/*
 * Entity for an organization's financing data: nullable ownership and management type ids with
 * navigations marked SkipUpdate, and four independent funding-source flags.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationFinancingInformation : Entity
	{
		/// <summary>
		/// Nullable so an organization can have no ownership type; the search filter compares this
		/// id.
		/// </summary>
		public int? OwnershipTypeId { get; set; }

		[SkipUpdate]
		public OwnershipType OwnershipType { get; set; }

		public int? ManagementTypeId { get; set; }

		[SkipUpdate]
		public ManagementType ManagementType { get; set; }

		public bool SourceOfFunding1 { get; set; }

		public bool SourceOfFunding2 { get; set; }

		public bool SourceOfFunding3 { get; set; }

		public bool SourceOfFunding4 { get; set; }
	}
}
