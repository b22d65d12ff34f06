/*
 * Science area nomenclature entry that adds a NameAlt text.
 */
using AbInfrastructure.EntityData.Nomenclature;

namespace LanriZa.EvaluationModule.Nomenclatures.Models
{
    public class EvaluationScienceArea : Nomenclature
    {
        public string NameAlt { get; set; }
    }
}
