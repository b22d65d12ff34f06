// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Linq;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// IGenericRepository over the context's set of T; changes are written by the context's
    /// SaveChanges.
    /// </summary>
    public class GenericRepository<T> : IGenericRepository<T> where T : class
    {
        private readonly IDbContext context;

        public GenericRepository(IDbContext context)
        {
            this.context = context;
        }

        public IQueryable<T> Query()
        {
            return context.Set<T>();
        }

        public T Find(params object[] keyValues)
        {
            return context.Set<T>().Find(keyValues);
        }

        public void Add(T entity)
        {
            context.Set<T>().Add(entity);
        }

        public void Remove(T entity)
        {
            context.Set<T>().Remove(entity);
        }
    }
}
