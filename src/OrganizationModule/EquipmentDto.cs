/*
 * Carries one equipment item's fields between layers, each text field paired with an Alt variant,
 * plus the part's State and InitialPartId, which are marked SkipUpdate.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.OrganizationModule
{
	public class EquipmentDto : IApplicationInitialPartId, IApplicationState
	{
		public string Name { get; set; }

		public string NameAlt { get; set; }

		public string Model { get; set; }

		public string ModelAlt { get; set; }

		/// <summary>
		/// Year is a non-nullable int, so an unset year is 0.
		/// </summary>
		public int Year { get; set; }

		public string Areas { get; set; }

		public string AreasAlt { get; set; }

		public string Contact { get; set; }

		public string ContactAlt { get; set; }

		public string Number { get; set; }

		[SkipUpdate]
		public PartState? State { get; set; }

		[SkipUpdate]
		public int? InitialPartId { get; set; }
	}
}
