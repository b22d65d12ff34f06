using AbInfrastructure.Register;

namespace LanriZa.Reports.Services
{
    /// <summary>
    /// The organisation commit states the academic title report reads: the entered version and the
    /// entered version under modification (3 and 4, as the report's SQL compares).
    /// </summary>
    public static class NotableSetState
    {
        public const CommitState Accepted = CommitState.Actual;

        public const CommitState Deactivated = CommitState.ActualWithModification;
    }
}
