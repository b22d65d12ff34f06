// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Linq;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// Access to the rows of one entity type through the request's context.
    /// </summary>
    public interface IGenericRepository<T> where T : class
    {
        IQueryable<T> Query();

        T Find(params object[] keyValues);

        void Add(T entity);

        void Remove(T entity);
    }
}
