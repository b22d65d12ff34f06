// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// The data context as services and controllers see it. ExtendedDbContext implements it.
    /// </summary>
    public interface IDbContext : IDisposable
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : class;

        DbSet Set(Type entityType);

        DbEntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;

        DbEntityEntry Entry(object entity);

        Database Database { get; }

        int SaveChanges();

        /// <summary>
        /// Starts a transaction on the context's connection; later SaveChanges calls run inside it
        /// until it is committed or disposed.
        /// </summary>
        DbContextTransaction BeginTransaction();
    }
}
