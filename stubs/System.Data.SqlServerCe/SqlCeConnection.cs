// Stand-in for SQL Server Compact 4.0's connection (not served, Windows only): the .sdf file is a
// SQLite database opened through Mono.Data.Sqlite. INFORMATION_SCHEMA.COLUMNS is answered from the
// file's own tables, and CHARINDEX, which generated SQL calls, is registered as a function.
// It enlists in no ambient transaction: the program uses none, and Mono's ServiceHost.Open leaves
// one behind on its thread, which would hold the file's lock.
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString = "";

        static SqlCeConnection()
        {
            SqliteFunction.RegisterFunction(typeof(CharIndex));
        }

        public SqlCeConnection()
        {
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        public SqlCeConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner { get; } = new SqliteConnection();

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? "";
                Inner.ConnectionString = "Data Source=" + DataSourceOf(connectionString) + ";Enlist=False";
            }
        }

        /// <summary>The file named by a SQL Server Compact connection string.</summary>
        internal static string DataSourceOf(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object file;
            return builder.TryGetValue("Data Source", out file) ? (string)file : "";
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => "4.0";

        public override ConnectionState State => Inner.State;

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;

        public override void Open()
        {
            Inner.Open();
            using (var command = Inner.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA;"
                    + "CREATE TABLE INFORMATION_SCHEMA.COLUMNS AS SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.type AS DATA_TYPE"
                    + " FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table'";
                command.ExecuteNonQuery();
            }
        }

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>SQL Server's CHARINDEX(find, search): 1-based position of find, 0 when absent.</summary>
        [SqliteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull || args[1] is DBNull)
                {
                    return DBNull.Value;
                }
                return Convert.ToString(args[1]).IndexOf(Convert.ToString(args[0]), StringComparison.Ordinal) + 1;
            }
        }
    }
}
