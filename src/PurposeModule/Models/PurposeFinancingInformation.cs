/*
 * Financing data of a purpose: optional primary budget and institutional support totals, plus
 * lists of institutional and budget distribution lines.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure;
using System.Collections.Generic;
using LanriZa.Nomenclatures;

namespace LanriZa.PurposeModule.Models
{
    public class PurposeFinancingInformation : Entity
	{
		public decimal? PrimaryBudget { get; set; }
		public decimal? InstitutionalSupport { get; set; }
		public ICollection<PurposeInstitutionalDistribution> PurposeInstitutionalDistributions { get; set; }
		public ICollection<PurposeBudgetDistribution> PurposeBudgetDistributions { get; set; }

		/// <summary>
		/// Both collections start as empty lists, so a new instance can be added to without null
		/// checks.
		/// </summary>
		public PurposeFinancingInformation()
		{
			PurposeInstitutionalDistributions = new List<PurposeInstitutionalDistribution>();
			PurposeBudgetDistributions = new List<PurposeBudgetDistribution>();
		}
	}
}
