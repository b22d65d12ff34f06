// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

namespace AbInfrastructure.EntityData.Models
{
    /// <summary>
    /// A row carrying a version number. ExtendedDbContext checks the version on update and raises
    /// it on every save, so concurrent saves of the same row are detected.
    /// </summary>
    public interface IConcurrency
    {
        int Version { get; set; }
    }
}
