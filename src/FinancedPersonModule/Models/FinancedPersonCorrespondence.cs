/*
 * Correspondence address data of a financed person. Each nomenclature reference is stored as a
 * nullable Id plus a navigation property marked SkipUpdate, so an address may leave any of them
 * empty. Foreign settlement text and the IsForeign flag sit next to the domestic settlement
 * reference.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonCorrespondence : Entity
    {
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

        /// <summary>
        /// A plain bool, so it defaults to false when not set.
        /// </summary>
        public bool IsForeign { get; set; }

        public string Address { get; set; }

        public string AddressAlt { get; set; }

        public string PostCode { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }
    }
}
