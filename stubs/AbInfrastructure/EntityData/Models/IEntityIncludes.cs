// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Linq;

namespace AbInfrastructure.EntityData.Models
{
    /// <summary>
    /// An aggregate root that knows which related rows to load with it.
    /// </summary>
    public interface IEntityIncludes<T>
    {
        /// <summary>
        /// The context's set of T with every Include the aggregate needs.
        /// </summary>
        IQueryable<T> GetAggregateRootIncludes(IDbContext context);
    }
}
