/*
 * Nomenclature entry for an educational qualification, adding an alias string and a public
 * constant whose value is "doctor".
 */
namespace LanriZa.Nomenclatures
{
    using AbInfrastructure.EntityData.Nomenclature;

    /// <summary>
    /// The educational qualification.
    /// </summary>
    public class EducationalQualification : Nomenclature
    {
        public const string Doctor = "doctor";
        public string Alias { get; set; }
    }
}
