using AbInfrastructure.EntityData.Models;

namespace LanriZa.OrganizationModule
{
    /// <summary>
    /// Correspondence address of an organization. The address ids point into the settlement
    /// lists; ForeignSettlement holds a place that is not in them.
    /// </summary>
    public class OrganizationCorrespondence : Entity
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
