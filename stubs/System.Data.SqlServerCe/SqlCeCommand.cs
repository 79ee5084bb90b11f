// Stand-in for SQL Server Compact 4.0's command: runs its text on the SQLite connection underneath.
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand, ICloneable
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;

        public override string CommandText
        {
            get { return inner.CommandText; }
            set { inner.CommandText = value; }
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

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return inner.Transaction; }
            set
            {
                if (value != null || inner.Connection != null)
                {
                    inner.Transaction = (SqliteTransaction)value;
                }
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbParameter CreateDbParameter() => inner.CreateParameter();

        /// <summary>
        /// Returns Mono's SqliteDataReader, where the real ExecuteReader returns a SqlCeDataReader,
        /// so casting the result to SqlCeDataReader fails here.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => inner.ExecuteReader(behavior);

        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();

        public override object ExecuteScalar() => inner.ExecuteScalar();

        public override void Prepare() => inner.Prepare();

        public override void Cancel() => inner.Cancel();

        public object Clone()
        {
            var copy = new SqlCeCommand { CommandText = CommandText, CommandType = CommandType, CommandTimeout = CommandTimeout, Connection = connection };
            foreach (ICloneable parameter in Parameters)
            {
                copy.Parameters.Add(parameter.Clone());
            }
            return copy;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public static class SqlCeParameterCollectionExtensions
    {
        /// <summary>SqlCeParameterCollection.AddWithValue: adds a parameter of that name and value.</summary>
        public static DbParameter AddWithValue(this DbParameterCollection parameters, string parameterName, object value)
        {
            // Adds and returns a SqliteParameter, unlike the real
            // SqlCeParameterCollection.AddWithValue, which returns a SqlCeParameter.
            var parameter = new SqliteParameter(parameterName, value);
            parameters.Add(parameter);
            return parameter;
        }
    }
}
