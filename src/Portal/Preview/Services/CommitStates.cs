using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    /// <summary>
    /// The commit states of the released version that the organisation preview reads (3 and 4,
    /// as in the public search), so drafts and pending modifications never reach the portal.
    /// </summary>
    public static class CommitStates
    {
        public const CommitState Confirmed = CommitState.Actual;

        public const CommitState Current = CommitState.ActualWithModification;
    }
}
