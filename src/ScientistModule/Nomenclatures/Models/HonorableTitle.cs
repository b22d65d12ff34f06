/*
 * Nomenclature entry for an honorable title, adding an alternate name.
 */
namespace LanriZa.ScientistModule.Nomenclatures.Models
{
    using AbInfrastructure.EntityData.Nomenclature;

    public class HonorableTitle : Nomenclature
    {
        public string NameAlt { get; set; }
    }
}
