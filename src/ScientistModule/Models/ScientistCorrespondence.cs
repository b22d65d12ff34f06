namespace LanriZa.ScientistModule.Models
{
    using AbInfrastructure.EntityData.Models;

    /// <summary>
    /// The scientist correspondence.
    /// </summary>
    public class ScientistCorrespondence : Entity
    {
        /// <summary>
        /// Gets or sets the country id.
        /// </summary>
        public int? CountryId { get; set; }

        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        [SkipUpdate]
        public Country Country { get; set; }

        /// <summary>
        /// Gets or sets the district id.
        /// </summary>
        public int? DistrictId { get; set; }

        /// <summary>
        /// Gets or sets the district.
        /// </summary>
        [SkipUpdate]
        public District District { get; set; }

        /// <summary>
        /// Gets or sets the municipality id.
        /// </summary>
        public int? MunicipalityId { get; set; }

        /// <summary>
        /// Gets or sets the municipality.
        /// </summary>
        [SkipUpdate]
        public Municipality Municipality { get; set; }

        /// <summary>
        /// Gets or sets the settlement id.
        /// </summary>
        public int? SettlementId { get; set; }

        /// <summary>
        /// Gets or sets the settlement.
        /// </summary>
        [SkipUpdate]
        public Settlement Settlement { get; set; }
        
        /// <summary>
        /// Free-text settlement with no id or navigation, so no Include loads it. SettlementId and
        /// this field can both hold values at once.
        /// </summary>
        public string ForeignSettlement { get; set; }
        /// <summary>
        /// Alternate form of ForeignSettlement, kept alongside it as AddressAlt is kept beside
        /// Address.
        /// </summary>
        public string ForeignSettlementAlt { get; set; }
        /// <summary>
        /// Nothing in this class ties IsForeign to which of the settlement fields is filled.
        /// </summary>
        public bool IsForeign { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the address alt.
        /// </summary>
        public string AddressAlt { get; set; }

        /// <summary>
        /// Gets or sets the post code.
        /// </summary>
        public string PostCode { get; set; }

        /// <summary>
        /// Gets or sets the phone.
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Gets or sets the fax.
        /// </summary>
        public string Fax { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        public string Email { get; set; }
    }
}
