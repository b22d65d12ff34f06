/*
 * Evaluation report states with explicit values 1 to 5.
 */
namespace LanriZa.EvaluationModule.Enums
{
    public enum EvaluationReportState
    {
        Draft = 1,
        Submitted = 2,
        InProgress = 3,
        InterruptedProcessing = 4,
        Published = 5
    }
}
