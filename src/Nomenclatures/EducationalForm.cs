namespace LanriZa.Nomenclatures
{
    using AbInfrastructure.EntityData.Nomenclature;

    /// <summary>
    /// The educational form.
    /// </summary>
    public class EducationalForm : Nomenclature
    {
    }
}
