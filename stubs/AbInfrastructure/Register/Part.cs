// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// One entry of a repeatable section of a commit. InitialPartId is the Id of the entry's first
    /// version and is kept by every later copy, so the versions of one entry can be found across
    /// commits.
    /// </summary>
    public abstract class Part<TEntity> : IEntity
        where TEntity : Entity
    {
        public int Id { get; set; }

        public int CommitId { get; set; }

        public int EntityId { get; set; }

        public TEntity Entity { get; set; }

        public PartState State { get; set; }

        public int? InitialPartId { get; set; }
    }
}
