/*
 * Mirrors OrganizationCorrespondence for the client. Where the entity pairs an id with a
 * navigation property for country, district, municipality and settlement, this type holds one
 * nested DTO for each, and it adds a nullable PartState through IApplicationState.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;

namespace LanriZa.OrganizationModule
{
    /// <summary>
    /// Correspondence address as exchanged with the client; the address lists are carried by
    /// code and State is skipped on update.
    /// </summary>
    public class OrganizationCorrespondenceDto : IApplicationState
    {
        public bool IsForeign { get; set; }

        [NomenclatureCode]
        public CountryDto Country { get; set; }

        [NomenclatureCode]
        public DistrictDto District { get; set; }

        [NomenclatureCode]
        public MunicipalityDto Municipality { get; set; }

        [NomenclatureCode]
        public SettlementDto Settlement { get; set; }

        /// <summary>
        /// As in the entity, this is free text for a place outside the settlement list. Nothing in
        /// this type ties it to IsForeign.
        /// </summary>
        public string ForeignSettlement { get; set; }

        public string ForeignSettlementAlt { get; set; }

        public string Address { get; set; }

        public string AddressAlt { get; set; }

        public string WebPageUrl { get; set; }

        public string PostCode { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
