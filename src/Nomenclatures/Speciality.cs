/*
 * Code-based nomenclature entry for a speciality, optionally linked to a research area and an
 * educational qualification, with a verification flag and creation metadata.
 */
namespace LanriZa.Nomenclatures
{
    using AbInfrastructure.EntityData.Models;

    using Infrastructure.NomenclatureCode;

    using Models;

    /// <summary>
    /// The speciality.
    /// </summary>
    public class Speciality : NomenclatureCode
    {
        public int? ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }

        public int? EducationalQualificationId { get; set; }

        [SkipUpdate]
        public EducationalQualification EducationalQualification { get; set; } 
        
        public bool IsVerified { get; set; }
        
        public System.DateTime? CreateDate { get; set; }
        
        /// <summary>
        /// Both creator ids are nullable, so a row may name a user, a group modification, both or
        /// neither.
        /// </summary>
        public int? CreatedByUserId { get; set; }

        public int? CreatedByGroupModificationId { get; set; }
    }
}
