/*
 * Category nomenclature entry that adds an alternative name to the inherited fields.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Nomenclature;

namespace LanriZa.ComplexModule.Nomenclatures.Models
{
    public class Category : Nomenclature
    {
        public string NameAlt { get; set; }
    }
}
