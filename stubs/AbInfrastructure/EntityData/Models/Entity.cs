// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

namespace AbInfrastructure.EntityData.Models
{
    /// <summary>
    /// Base class of stored rows: an integer key and a version for concurrency checks.
    /// </summary>
    public abstract class Entity : IEntity, IConcurrency
    {
        public int Id { get; set; }

        public int Version { get; set; }
    }
}
