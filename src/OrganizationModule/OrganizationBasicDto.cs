/*
 * Transfer shape of OrganizationBasic: the type travels as a nomenclature object and the owning
 * organization as a commit reference.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Lots.OrganizationModule.Enums;

namespace LanriZa.OrganizationModule
{
	public class OrganizationBasicDto : IApplicationState
	{
		[NomenclatureId]
		public OrganizationTypeDto OrganizationType { get; set; }

		public string Uic { get; set; }

		public string Name { get; set; }

		public string NameAlt { get; set; }

		public string ShortName { get; set; }

		public string ShortNameAlt { get; set; }

		public bool IsActive { get; set; }

		public OrganizationRndType OrganizationRndType { get; set; }

		/// <summary>
		/// Marked IsCommit; the entity stores this link only as OrganizationLotId.
		/// </summary>
		[IsCommit]
		public CommitDto OrganizationCommit { get; set; }

		public string Subordination { get; set; }

		public string SubordinationAlt { get; set; }

		/// <summary>
		/// IsRas has no counterpart here, so this DTO does not carry it.
		/// </summary>
		[SkipUpdate]
		public PartState? State { get; set; }
	}
}
