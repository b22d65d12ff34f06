/*
 * One indicator of an evaluation report: a type from the index nomenclature and a numeric value
 * that may be absent.
 */
using LanriZa.EvaluationModule.Nomenclatures.Models;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.EvaluationModule.Models {

    public class EvaluationIndex : Entity{

        public int EvaluationReportId { get; set; }
        public int TypeId { get; set; }
        public EvaluationIndexType Type { get; set; }
        public double? Value { get; set; }
    }
}
