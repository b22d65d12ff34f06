// Stands in for System.Data.SqlClient.SqlConnection (SQL Server cannot run here): a connection to
// PostgreSQL over Npgsql for the code's raw SQL. It is not an NpgsqlConnection itself, so Dapper
// expands a list parameter ("where Id in @ids") into one parameter per value, as it does for SQL
// Server, instead of sending one PostgreSQL array that "in" cannot take.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private readonly NpgsqlConnection inner;

        static SqlConnection()
        {
            // SQL Server's nvarchar, as the schema scripts create it in PostgreSQL, reads as text.
            NpgsqlConnection.GlobalTypeMapper.AddMapping(new Npgsql.TypeMapping.NpgsqlTypeMappingBuilder
            {
                PgTypeName = "nvarchar",
                TypeHandlerFactory = new Npgsql.TypeHandlers.TextHandlerFactory()
            }.Build());
        }

        public SqlConnection()
            : this(null)
        {
        }

        public SqlConnection(string connectionString)
        {
            inner = new NpgsqlConnection(connectionString);
        }

        internal NpgsqlConnection Inner
        {
            get { return inner; }
        }

        public override string ConnectionString
        {
            get { return inner.ConnectionString; }
            set { inner.ConnectionString = value; }
        }

        public override string Database
        {
            get { return inner.Database; }
        }

        public override string DataSource
        {
            get { return inner.DataSource; }
        }

        public override string ServerVersion
        {
            get { return inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return inner.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            inner.Open();
        }

        public override void Close()
        {
            inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // This returns Npgsql's own transaction, so its Connection is the inner
            // NpgsqlConnection rather than this object, whereas SqlClient's SqlTransaction reports
            // the SqlConnection.
            return inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand(this, inner.CreateCommand());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// An Npgsql command whose Connection is the SqlConnection that made it.
    /// </summary>
    internal sealed class SqlCommand : DbCommand
    {
        private readonly NpgsqlCommand inner;
        private SqlConnection connection;

        public SqlCommand(SqlConnection connection, NpgsqlCommand inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        public override string CommandText
        {
            get { return inner.CommandText; }
            // The text is stored already rewritten by TSql.Translate, so reading CommandText back
            // gives the PostgreSQL form rather than the text that was set, which SqlClient's
            // SqlCommand returns unchanged.
            set { inner.CommandText = TSql.Translate(value); }
        }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return inner.DesignTimeVisible; }
            set { inner.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (SqlConnection)value;
                inner.Connection = connection == null ? null : connection.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return inner.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return inner.Transaction; }
            set { inner.Transaction = (NpgsqlTransaction)value; }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return inner.ExecuteScalar();
        }

        public override void Prepare()
        {
            inner.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            // Parameters made here are NpgsqlParameter objects, not SqlParameter, so they offer no
            // SqlDbType.
            return inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlDataReader(inner.ExecuteReader(behavior), TSql.Aliases(inner.CommandText));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
