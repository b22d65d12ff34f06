using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    /// <summary>
    /// The organisation commit states of the released version that the scientist preview reads
    /// for the organisation and faculty of an academic title (3 and 4, as in the public search).
    /// </summary>
    public static class OrganizationStateEnum
    {
        public const CommitState Approved = CommitState.Actual;

        public const CommitState Active = CommitState.ActualWithModification;
    }
}
