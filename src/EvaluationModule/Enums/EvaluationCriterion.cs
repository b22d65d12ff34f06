/*
 * Evaluation criteria numbered from 1 in declaration order.
 */
namespace LanriZa.EvaluationModule.Enums
{
    public enum EvaluationCriterion
    {
        Basic = 1,
        ScientificResults,
        ScientificCapacity,
        InternationalRecognition
    }
}
