/*
 * Nomenclature entry for an evaluation index type, with a NameAlt text, a code and its criterion.
 */
using LanriZa.EvaluationModule.Enums;
using AbInfrastructure.EntityData.Nomenclature;

namespace LanriZa.EvaluationModule.Nomenclatures.Models
{
    public class EvaluationIndexType : Nomenclature
    {
        public string NameAlt { get; set; }
        public string Code { get; set; }
        public EvaluationCriterion Criterion { get; set; }
    }
}
