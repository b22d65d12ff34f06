/*
 * Plain data entity holding a purpose's basic details in paired main and Alt text fields. The lot
 * controller's Post stores one for each new commit, giving it the commit's Id.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.OrganizationModule;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.Nomenclatures;

namespace LanriZa.PurposeModule.Models
{
	public class PurposeBasic : Entity
	{
		/// <summary>
		/// Post rejects a missing value before creating anything, and copies the value into the new
		/// purpose lot's ParentLotId.
		/// </summary>
		public int? OrganizationLotId { get; set; }

		/// <summary>
		/// Not mapped, so Entity Framework neither stores nor loads it; it stays null unless code
		/// sets it.
		/// </summary>
		[NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }

        public string OrganizationalSubdivision { get; set; }
		public string OrganizationalSubdivisionAlt { get; set; }
		public string Name { get; set; }
		public string NameAlt { get; set; }
		public DateTime? DurationDateFrom { get; set; }
		public DateTime? DurationDateTo { get; set; }
		public bool IsRND { get; set; }
		public int? ScientistLotId { get; set; }
		public string Supervisor { get; set; }
		public string SupervisorAlt { get; set; }

		public string ShortDescription { get; set; }
		public string ShortDescriptionAlt { get; set; }

		public string ShortResultDescription { get; set; }
		public string ShortResultDescriptionAlt { get; set; }
	}
}
