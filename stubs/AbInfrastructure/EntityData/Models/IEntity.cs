// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

namespace AbInfrastructure.EntityData.Models
{
    /// <summary>
    /// A stored row identified by an integer key.
    /// </summary>
    public interface IEntity
    {
        int Id { get; set; }
    }
}
