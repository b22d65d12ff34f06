using AbInfrastructure.Register;

namespace LanriZa.Reports.Services
{
    /// <summary>
    /// The organisation commit states the research area report reads: the entered version and the
    /// entered version under modification (3 and 4, as the report's SQL compares).
    /// </summary>
    public static class ResearchAreaState
    {
        public const CommitState Correct = CommitState.Actual;

        public const CommitState Deleted = CommitState.ActualWithModification;
    }
}
