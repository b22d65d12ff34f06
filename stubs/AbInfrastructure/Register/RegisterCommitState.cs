// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Commit states under the names the financing organisation lists use.
    /// </summary>
    public static class RegisterCommitState
    {
        public const CommitState Registered = CommitState.Actual;

        public const CommitState Registration = CommitState.Draft;

        public const CommitState Modification = CommitState.Modification;

        public const CommitState PendingCommit = CommitState.Modification;
    }
}
