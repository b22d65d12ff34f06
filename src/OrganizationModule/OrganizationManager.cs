/*
 * Entity for an organization's manager: name and position with Alt variants, an IsRND flag and an
 * optional ScientistLotId.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.OrganizationModule
{
	public class OrganizationManager : Entity
	{
		public bool IsRND { get; set; }

		public int? ScientistLotId { get; set; }

		public string Name { get; set; }

		public string NameAlt { get; set; }

		public string Position { get; set; }

		public string PositionAlt { get; set; }
	}
}
