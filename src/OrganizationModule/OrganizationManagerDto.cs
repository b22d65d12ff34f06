using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;

namespace LanriZa.OrganizationModule
{
	/// <summary>
	/// Transfer shape of a manager, carrying name and position pairs plus SkipUpdate tracking
	/// fields; IsRND and ScientistLotId are not carried.
	/// </summary>
	public class OrganizationManagerDto : IApplicationInitialPartId, IApplicationState
	{
		public string Name { get; set; }

		public string NameAlt { get; set; }

		public string Position { get; set; }

		public string PositionAlt { get; set; }

		[SkipUpdate]
		public PartState? State { get; set; }

		[SkipUpdate]
		public int? InitialPartId { get; set; }
	}
}
