// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// Validation messages named by data annotations (ErrorMessageResourceType).
    /// </summary>
    public static class MessageResource
    {
        public static string NameIsRequired => "Името е задължително.";
    }
}
