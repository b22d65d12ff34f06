/*
 * Holds the correspondence address and contact data of a financed organization. Country, district,
 * municipality and settlement are each stored as a nullable id next to a navigation property, so
 * any of these levels may be left empty. Free-text ForeignSettlement and the address, web page,
 * post code, phone, fax and email fields sit beside them. FinancedOrganizationCorrespondencePart's
 * include query is what loads the four navigations.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationCorrespondence : Entity
    {
        public bool IsForeign { get; set; }

        public int? CountryId { get; set; }

        [SkipUpdate]
        public Country Country { get; set; }

        public int? DistrictId { get; set; }

        [SkipUpdate]
        public District District { get; set; }

        public int? MunicipalityId { get; set; }

        [SkipUpdate]
        public Municipality Municipality { get; set; }

        public int? SettlementId { get; set; }

        [SkipUpdate]
        public Settlement Settlement { get; set; }

        public string ForeignSettlement { get; set; }

        public string ForeignSettlementAlt { get; set; }

        public string Address { get; set; }

        public string AddressAlt { get; set; }

        public string WebPageUrl { get; set; }

        public string PostCode { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }
    }
}
