/*
 * Entity linking a national statistical institute record, by its required id, to an optional
 * educational qualification whose navigation is marked SkipUpdate.
 */
namespace LanriZa.Nomenclatures
{
    using AbInfrastructure.EntityData.Models;

    public class NsiEducationalQualification : Entity
    {
        public int NationalStatisticalInstituteId { get; set; }

        public int? EducationalQualificationId { get; set; }

        [SkipUpdate]
        public EducationalQualification EducationalQualification { get; set; }
    }
}
