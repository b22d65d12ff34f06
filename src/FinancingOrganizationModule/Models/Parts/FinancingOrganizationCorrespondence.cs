using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    /// <summary>
    /// IsForeign, the address ids and ForeignSettlement together describe where the organization
    /// is. ForeignSettlement holds a place that is not in the settlement list.
    /// </summary>
    public class FinancingOrganizationCorrespondence : Entity //корепнонденция
    {
        /// <summary>
        /// Дали финансиращата организация е чуждестранна и не попада в ЕС
        /// </summary>
        public bool IsForeign { get; set; }

        /// <summary>
        /// Държава
        /// </summary>
        public int? CountryId { get; set; }

        /// <summary>
        /// Държава
        /// </summary>
        [SkipUpdate]
        public Country Country { get; set; }

        /// <summary>
        /// Област
        /// </summary>
        public int? DistrictId { get; set; }

        /// <summary>
        /// Област
        /// </summary>
        [SkipUpdate]
        public District District { get; set; }

        /// <summary>
        /// Община
        /// </summary>
        public int? MunicipalityId { get; set; }

        /// <summary>
        /// Община
        /// </summary>
        [SkipUpdate]
        public Municipality Municipality { get; set; }

        /// <summary>
        /// Населено място
        /// </summary>
        public int? SettlementId { get; set; }

        /// <summary>
        /// Населено място
        /// </summary>
        [SkipUpdate]
        public Settlement Settlement { get; set; }

        /// <summary>
        /// Населено място вън от списъка населени места
        /// </summary>
        public string ForeignSettlement { get; set; }

        /// <summary>
        /// This is the ForeignSettlement text in the correspondence language.
        /// </summary>
        public string ForeignSettlementAlt { get; set; }
        /// <summary>
        /// Адрес
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Адрес на езикът за кореспонденция
        /// </summary>
        public string AddressAlt { get; set; }

        /// <summary>
        /// Интернет-сайт
        /// </summary>
        public string WebPageUrl { get; set; }

        /// <summary>
        /// Пощенски код
        /// </summary>
        public string PostCode { get; set; }

        /// <summary>
        /// Телефон
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Факс
        /// </summary>
        public string Fax { get; set; }

        /// <summary>
        /// Електронна поща
        /// </summary>
        public string Email { get; set; }
    }
}
