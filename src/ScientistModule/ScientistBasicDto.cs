/*
 * Carries a scientist's basic data: UIC, active flag, name in two forms, gender, birth date and
 * place, and citizenship. It also holds a nullable part state marked SkipUpdate.
 */
namespace LanriZa.ScientistModule
{
    using System;

    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.Register;

    using Application.Interfaces;

    using Infrastructure.Attributes;
    using Infrastructure.NomenclatureCode;

    using Nomenclatures.Models;

    public class ScientistBasicDto : IApplicationState
    {
        public string Uic { get; set; }

        public bool IsActive { get; set; }

        public string Name { get; set; }

        public string NameAlt { get; set; }

        [NomenclatureId]
        public GenderDto Gender { get; set; }

        public DateTime? BirthDate { get; set; }

        public bool IsForeignBirth { get; set; }

        [NomenclatureCode]
        public CountryDto BirthPlaceCountry { get; set; }

        [NomenclatureCode]
        public SettlementDto BirthPlaceSettlement { get; set; }

        public string BirthPlaceForeignSettlement { get; set; }

        public string BirthPlaceForeignSettlementAlt { get; set; }

        /// <summary>
        /// Citizenship reuses CountryDto with the NomenclatureCode marking, like the birth country,
        /// while Gender is marked NomenclatureId instead.
        /// </summary>
        [NomenclatureCode]
        public CountryDto Citizenship { get; set; }

        /// <summary>
        /// Nullable, so a dto may carry no state at all.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
