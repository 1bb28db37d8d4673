// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which has no package for Mono: it hands each call on to SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A SQL command; its text is passed to SQLite unchanged.
    /// </summary>
    public sealed class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand _command;
        private readonly SqlCeParameterCollection _parameters;

        internal SqlCeCommand(SqliteCommand command)
        {
            _command = command;
            _parameters = new SqlCeParameterCollection(command.Parameters);
        }

        public string CommandText
        {
            set { _command.CommandText = value; }
        }

        public SqlCeTransaction Transaction
        {
            set { _command.Transaction = value == null ? null : value.Inner; }
        }

        public SqlCeParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return _command.ExecuteScalar();
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(_command.ExecuteReader());
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
