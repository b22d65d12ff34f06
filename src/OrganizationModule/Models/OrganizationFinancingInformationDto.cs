/*
 * Transfer shape of financing information: ownership and management types travel as nomenclature
 * objects marked NomenclatureId rather than raw ids, alongside the four funding flags and a
 * SkipUpdate State.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationFinancingInformationDto : IApplicationState
	{
		[NomenclatureId]
		public OwnershipTypeDto OwnershipType { get; set; }

		[NomenclatureId]
		public ManagementTypeDto ManagementType { get; set; }

		public bool SourceOfFunding1 { get; set; }

		public bool SourceOfFunding2 { get; set; }

		public bool SourceOfFunding3 { get; set; }

		public bool SourceOfFunding4 { get; set; }

		[SkipUpdate]
		public PartState? State { get; set; }
	}
}
