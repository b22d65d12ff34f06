// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// DbContext base of the register contexts. Builds the model from the EntityTypeConfiguration
    /// and ComplexTypeConfiguration classes of the derived context's assembly, keeps table names
    /// singular, deletes a row's dependents only where a configuration asks for it
    /// (WillCascadeOnDelete; a part outlives the entity it pointed at until it is given another),
    /// and keeps the Version of IConcurrency rows.
    /// </summary>
    public abstract class ExtendedDbContext : DbContext, IDbContext
    {
        protected ExtendedDbContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
        }

        public DbContextTransaction BeginTransaction()
        {
            return Database.BeginTransaction();
        }

        /// <summary>
        /// Copies the values of current onto the tracked original, except the key, the version
        /// and [SkipUpdate] properties; references and collections are not touched.
        /// </summary>
        public void SetValues<T>(T original, T current) where T : class
        {
            var values = Entry(original).CurrentValues;
            var type = EntityProperties.TypeOf(original);
            foreach (var name in values.PropertyNames)
            {
                var property = type.GetProperty(name);
                if (property == null || SkipUpdateAttribute.IsDeclared(property)
                    || name == nameof(IEntity.Id) || name == nameof(IConcurrency.Version))
                    continue;
                values[name] = property.GetValue(current, null);
            }
        }

        public override int SaveChanges()
        {
            ChangeTracker.DetectChanges();
            foreach (var entry in ChangeTracker.Entries<IConcurrency>())
            {
                if (entry.State == EntityState.Modified)
                {
                    // The update is checked against the version the row was loaded or attached
                    // with, and stores the next one.
                    var version = entry.Property("Version");
                    version.CurrentValue = (int)version.OriginalValue + 1;
                }
            }

            return base.SaveChanges();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();
            modelBuilder.Configurations.AddFromAssembly(GetType().Assembly);
            modelBuilder.Properties<int>()
                .Where(p => p.Name == nameof(IConcurrency.Version) && typeof(IConcurrency).IsAssignableFrom(p.DeclaringType))
                .Configure(p => p.IsConcurrencyToken());
            base.OnModelCreating(modelBuilder);
        }
    }
}
