/*
 * Entity row holding one distribution value, optionally tied to a year, that belongs to a purpose
 * financing record by its id.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule;
using LanriZa.Services;

namespace LanriZa.PurposeModule
{
	//PurposeInstitutionalDistribution
	public class PurposeInstitutionalDistribution : Entity
	{
		public int? Year { get; set; }

		public string Distribution { get; set; }

		public int PurposeFinancingInformationId { get; set; }
	}
}
