/*
 * Entity for an organization's core identity: UIC, names with Alt variants, activity flag, RND
 * type, subordination and an optional organization type.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Lots.OrganizationModule.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.OrganizationModule
{
	public class OrganizationBasic : Entity
	{
		public string Uic { get; set; }

		public string Name { get; set; }

		public string NameAlt { get; set; }

		public string ShortName { get; set; }

		public string ShortNameAlt { get; set; }

		public bool IsActive { get; set; }

		public OrganizationRndType OrganizationRndType { get; set; }

		/// <summary>
		/// The search filter treats a set value as a faculty: ShowOnlyFaculties keeps rows that
		/// have one and otherwise excludes them.
		/// </summary>
		public int? OrganizationLotId { get; set; }

		/// <summary>
		/// NotMapped, so Entity Framework does not load or save it; only OrganizationLotId is
		/// stored.
		/// </summary>
		[NotMapped]
		public OrganizationCommit OrganizationCommit { get; set; }

		public string Subordination { get; set; }

		public string SubordinationAlt { get; set; }

		public bool IsRas { get; set; }

		public int? OrganizationTypeId { get; set; }

		[SkipUpdate]
		public OrganizationType OrganizationType { get; set; }
	}
}
