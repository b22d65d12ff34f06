namespace LanriZa.ScientistModule.Models
{
    using System;

    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.Register;

    using Application.Interfaces;

    using Infrastructure.Attributes;

    using Nomenclatures.Models;

    /// <summary>
    ///   The scientist honorable title dto.
    /// </summary>
    public class ScientistHonorableTitleDto : IApplicationInitialPartId, IApplicationState
    {
        /// <summary>
        ///   Gets or sets the contract date.
        /// </summary>
        public DateTime? ContractDate { get; set; }

        /// <summary>
        /// Referenced by id, as HonorableTitleDto derives from NomenclatureIdDto. InitialPartId,
        /// from IApplicationInitialPartId, is marked SkipUpdate like State.
        /// </summary>
        [NomenclatureId]
        public HonorableTitleDto HonorableTitle { get; set; }

        /// <summary>
        ///   Gets or sets the organization name.
        /// </summary>
        public string OrganizationName { get; set; }

        /// <summary>
        ///   Gets or sets the organization name alt.
        /// </summary>
        public string OrganizationNameAlt { get; set; }

        /// <summary>
        ///   Gets or sets the state.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }

        /// <summary>
        ///   Gets or sets the initial part id.
        /// </summary>
        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
