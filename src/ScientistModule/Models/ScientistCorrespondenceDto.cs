namespace LanriZa.ScientistModule.Models
{
    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.Register;

    using Application.Interfaces;

    using Infrastructure.Attributes;

    using Nomenclatures.Models;

    /// <summary>
    /// The scientist correspondence dto.
    /// </summary>
    public class ScientistCorrespondenceDto : IApplicationState
    {
        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        [NomenclatureCode]
        public CountryDto Country { get; set; }

        /// <summary>
        /// Gets or sets the district.
        /// </summary>
        [NomenclatureCode]
        public DistrictDto District { get; set; }

        /// <summary>
        /// Gets or sets the municipality.
        /// </summary>
        [NomenclatureCode]
        public MunicipalityDto Municipality { get; set; }

        /// <summary>
        /// Gets or sets the settlement.
        /// </summary>
        [NomenclatureCode]
        public SettlementDto Settlement { get; set; }
        /// <summary>
        /// Free-text settlement mirrored from the entity; it is a plain string, unlike the
        /// nomenclature DTOs above.
        /// </summary>
        public string ForeignSettlement { get; set; }
        /// <summary>
        /// Alternate form of ForeignSettlement.
        /// </summary>
        public string ForeignSettlementAlt { get; set; }
        /// <summary>
        /// Carried as a flag only; this DTO does not check it against which of the settlement
        /// fields is filled.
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

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
