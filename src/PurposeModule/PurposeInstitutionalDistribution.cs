using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Extensions;
using AbInfrastructure.Interfaces;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Infrastructure.Utilities;
using LanriZa.OrganizationModule;
using LanriZa.PurposeModule.Report;
using LanriZa.Services;

namespace LanriZa.PurposeModule
{
	//PurposeInstitutionalDistribution
	public class PurposeInstitutionalDistribution : Entity
	{
		/// <summary>
		/// Nullable, so a distribution row may have no year.
		/// </summary>
		public int? Year { get; set; }

		public string Distribution { get; set; }

		public int PurposeFinancingInformationId { get; set; }
	}
}
