namespace LanriZa.ScientistModule.Models
{
    using System;

    using AbInfrastructure.EntityData.Models;

    using Nomenclatures.Models;

    /// <summary>
    ///   The scientist honorable title.
    /// </summary>
    public class ScientistHonorableTitle : Entity
    {
        /// <summary>
        ///   Gets or sets the contract date.
        /// </summary>
        public DateTime? ContractDate { get; set; }

        /// <summary>
        /// Nullable key to the title reference list. By Entity Framework naming convention it backs
        /// the HonorableTitle navigation below.
        /// </summary>
        public int? HonorableTitleId { get; set; }

        /// <summary>
        ///   Gets or sets the honorable title.
        /// </summary>
        [SkipUpdate]
        public HonorableTitle HonorableTitle { get; set; }

        /// <summary>
        ///   Gets or sets the organization name.
        /// </summary>
        public string OrganizationName { get; set; }

        /// <summary>
        ///   Gets or sets the organization name alt.
        /// </summary>
        public string OrganizationNameAlt { get; set; }
    }
}
