// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// A section a commit has at most once. Its key is the commit's key; the section's data is the
    /// entity it points at, which unchanged copies in later commits share.
    /// </summary>
    public abstract class SinglePart<TEntity> : IEntity
        where TEntity : Entity
    {
        public int Id { get; set; }

        public int EntityId { get; set; }

        public TEntity Entity { get; set; }

        public PartState State { get; set; }
    }
}
