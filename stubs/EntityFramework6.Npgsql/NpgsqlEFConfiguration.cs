// Stands in for the EF6 provider for Npgsql (EntityFramework6.Npgsql is not served): the code-based
// EF configuration that registers the provider. Set once at start, before the first context:
//     DbConfiguration.SetConfiguration(new NpgsqlEFConfiguration());
// A context given a plain connection string then opens an NpgsqlConnection on it.
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using Npgsql;

namespace EntityFramework6.Npgsql
{
    public class NpgsqlEFConfiguration : DbConfiguration
    {
        public NpgsqlEFConfiguration()
        {
            SetProviderServices(NpgsqlServices.ProviderInvariantName, NpgsqlServices.Instance);
            SetProviderFactory(NpgsqlServices.ProviderInvariantName, NpgsqlFactory.Instance);
            SetProviderFactoryResolver(new NpgsqlProviderFactoryResolver());
            SetDefaultConnectionFactory(new NpgsqlConnectionFactory());
        }
    }

    /// <summary>Opens Npgsql connections for the connection strings contexts are given.</summary>
    public class NpgsqlConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            // A bare name (no key=value pairs) names the database.
            return new NpgsqlConnection(nameOrConnectionString.Contains("=")
                ? nameOrConnectionString
                : "Database=" + nameOrConnectionString);
        }
    }

    /// <summary>Finds the provider factory of a connection without the machine-wide provider list.</summary>
    public class NpgsqlProviderFactoryResolver : IDbProviderFactoryResolver
    {
        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            return connection is NpgsqlConnection ? NpgsqlFactory.Instance : DbProviderFactories.GetFactory(connection);
        }
    }
}
