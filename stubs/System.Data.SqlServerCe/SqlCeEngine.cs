// Stand-in for SQL Server Compact 4.0's engine: Shrink compacts the SQLite file.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>Reclaims the file's free pages.</summary>
        public void Shrink()
        {
            using (var connection = new SqliteConnection("Data Source=" + SqlCeConnection.DataSourceOf(connectionString)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "VACUUM";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
