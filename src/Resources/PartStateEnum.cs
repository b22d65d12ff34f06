using AbInfrastructure.Register;

namespace LanriZa.Resources
{
    /// <summary>
    /// The organisation commit states the academic title report by research area reads: the
    /// entered version and the entered version under modification (3 and 4).
    /// </summary>
    public static class PartStateEnum
    {
        public const CommitState Imported = CommitState.Actual;

        public const CommitState Approved = CommitState.ActualWithModification;
    }
}
