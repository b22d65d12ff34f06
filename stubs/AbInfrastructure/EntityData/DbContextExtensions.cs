// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Data.Entity;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.EntityData
{
    public static class DbContextExtensions
    {
        /// <summary>
        /// Saves an entity that was not loaded by this context: all its values are written on the
        /// next SaveChanges, except [SkipUpdate] ones. References it holds are not touched.
        /// </summary>
        public static void DetachedUpdate<T>(this IDbContext context, T entity) where T : class
        {
            var entry = context.Entry(entity);
            if (entry.State == EntityState.Detached)
                context.Set<T>().Attach(entity);
            entry.State = EntityState.Modified;

            foreach (var property in EntityProperties.All(EntityProperties.TypeOf(entity)))
            {
                if (SkipUpdateAttribute.IsDeclared(property) && EntityProperties.IsValue(property)
                    && !EntityProperties.IsNotMapped(property))
                    entry.Property(property.Name).IsModified = false;
            }
        }
    }
}
