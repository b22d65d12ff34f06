using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using LanriZa.Ems;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Integrations.EmsIntegration;

namespace LanriZa
{
    /// <summary>
    /// Entity Framework context over the document system (EMS) database: its users, documents,
    /// document types and the links between register entries and document cases. Like
    /// RisDbContext it never creates or checks the schema.
    /// </summary>
    public class EmsDbContext : DbContext
    {
        public DbSet<User> Users { get; set; }

        public DbSet<Doc> Docs { get; set; }

        public DbSet<DocType> DocTypes { get; set; }

        public DbSet<DocCaseLink> DocCaseLinks { get; set; }

        public EmsDbContext() : base(ConfigurationProvider.Configuration.EmsDbConnectionString)
        {
            Database.SetInitializer<EmsDbContext>(null);
        }

        /// <summary>
        /// Tables carry the singular entity names, as in the main database.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }
}
