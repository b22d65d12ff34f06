// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Commit states under the names the project lists use for register entries.
    /// </summary>
    public static class RegisterState
    {
        public const CommitState Active = CommitState.Actual;

        public const CommitState InPlanning = CommitState.ActualWithModification;

        public const CommitState Planned = CommitState.Modification;

        public const CommitState Closed = CommitState.Erased;

        public const CommitState Done = CommitState.Draft;
    }
}
