// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// Text shown for enum values.
    /// </summary>
    public interface IEnumUtility
    {
        /// <summary>
        /// The [Description] of the enum value, or its name when it has none.
        /// </summary>
        string GetDescription(object enumValue);
    }
}
