// Stands in for the EF6 provider for Npgsql (EntityFramework6.Npgsql is not served): the provider
// services EF asks for under the invariant name "Npgsql": command definitions (SQL text and typed
// parameters), the provider manifest, and creating, finding and dropping a database.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace EntityFramework6.Npgsql
{
    public sealed class NpgsqlServices : DbProviderServices
    {
        public const string ProviderInvariantName = "Npgsql";

        public static NpgsqlServices Instance { get; } = new NpgsqlServices();

        private NpgsqlServices()
        {
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new NpgsqlCommand { CommandText = SqlGenerator.Generate(commandTree, out var generated) };
            foreach (var parameter in commandTree.Parameters)
            {
                command.Parameters.Add(new NpgsqlParameter(parameter.Key, DbType(parameter.Value)) { IsNullable = true });
            }

            foreach (var parameter in generated)
            {
                command.Parameters.Add(parameter);
            }

            return CreateCommandDefinition(command);
        }

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value)
        {
            parameter.Value = ParameterValue(value);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The connection is never opened or read, so every database gets the same fixed token;
            // in the real provider the token is the server version read from the opened
            // connection.
            return NpgsqlProviderManifest.Token;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            // The manifest token is ignored and the one shared manifest is returned; the real
            // provider builds a new NpgsqlProviderManifest from the token it is given.
            return NpgsqlProviderManifest.Instance;
        }

        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            return DdlBuilder.CreateScript(storeItemCollection);
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var name = new NpgsqlConnectionStringBuilder(connection.ConnectionString).Database;
            OnServer(connection, "CREATE DATABASE " + SqlNames.Quote(name), commandTimeout);
            using (var created = new NpgsqlConnection(connection.ConnectionString))
            using (var command = new NpgsqlCommand(DdlBuilder.CreateScript(storeItemCollection), created))
            {
                created.Open();
                command.CommandTimeout = commandTimeout ?? command.CommandTimeout;
                command.ExecuteNonQuery();
            }
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var name = new NpgsqlConnectionStringBuilder(connection.ConnectionString).Database;
            using (var server = ServerConnection(connection))
            using (var command = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = @name", server))
            {
                command.Parameters.AddWithValue("name", name);
                server.Open();
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var name = new NpgsqlConnectionStringBuilder(connection.ConnectionString).Database;
            NpgsqlConnection.ClearAllPools();
            OnServer(connection, "DROP DATABASE " + SqlNames.Quote(name), commandTimeout);
        }

        /// <summary>The Npgsql parameter type for an EDM or store type.</summary>
        internal static NpgsqlDbType DbType(TypeUsage type)
        {
            switch (type.EdmType.Name)
            {
                case "date": return NpgsqlDbType.Date;
                case "varchar": return NpgsqlDbType.Varchar;
                case "bpchar": return NpgsqlDbType.Char;
            }

            switch (NpgsqlProviderManifest.PrimitiveKind(type))
            {
                case PrimitiveTypeKind.Binary: return NpgsqlDbType.Bytea;
                case PrimitiveTypeKind.Boolean: return NpgsqlDbType.Boolean;
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16: return NpgsqlDbType.Smallint;
                case PrimitiveTypeKind.Int32: return NpgsqlDbType.Integer;
                case PrimitiveTypeKind.Int64: return NpgsqlDbType.Bigint;
                case PrimitiveTypeKind.Single: return NpgsqlDbType.Real;
                case PrimitiveTypeKind.Double: return NpgsqlDbType.Double;
                case PrimitiveTypeKind.Decimal: return NpgsqlDbType.Numeric;
                case PrimitiveTypeKind.DateTime: return NpgsqlDbType.Timestamp;
                case PrimitiveTypeKind.DateTimeOffset: return NpgsqlDbType.TimestampTz;
                case PrimitiveTypeKind.Time: return NpgsqlDbType.Interval;
                case PrimitiveTypeKind.Guid: return NpgsqlDbType.Uuid;
                case PrimitiveTypeKind.String: return NpgsqlDbType.Text;
                default: throw new NotSupportedException("No PostgreSQL parameter type for " + type.EdmType.FullName);
            }
        }

        /// <summary>A value as Npgsql takes it: enums as their number, bytes as smallint.</summary>
        internal static object ParameterValue(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case Enum e: return ParameterValue(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), CultureInfo.InvariantCulture));
                case byte b: return (short)b;
                case sbyte sb: return (short)sb;
                default: return value;
            }
        }

        private static NpgsqlConnection ServerConnection(DbConnection connection)
        {
            var builder = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false };
            return new NpgsqlConnection(builder.ConnectionString);
        }

        private static void OnServer(DbConnection connection, string sql, int? commandTimeout)
        {
            using (var server = ServerConnection(connection))
            using (var command = new NpgsqlCommand(sql, server))
            {
                command.CommandTimeout = commandTimeout ?? command.CommandTimeout;
                server.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
