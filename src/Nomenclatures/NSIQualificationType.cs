/*
 * Qualification types with explicit values 1 and 2.
 */
namespace LanriZa.Nomenclatures
{
    public enum NSIQualificationType
    {
        HighSchool = 1,
        Doctors = 2
    }
}
