// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which has no package for Mono: it hands each call on to SQLite through Mono.Data.Sqlite.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection to a database file, backed by a SQLite connection.
    /// </summary>
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly SqliteConnection _connection;

        public SqlCeConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            builder["Data Source"] = GetDataSource(connectionString);
            // Guids are bound and stored as 16-byte blobs, so a Guid parameter
            // matches a stored uniqueidentifier and reads back as System.Guid.
            builder["BinaryGUID"] = "True";
            _connection = new SqliteConnection(builder.ConnectionString);
        }

        public void Open()
        {
            _connection.Open();
        }

        public SqlCeTransaction BeginTransaction()
        {
            return new SqlCeTransaction(_connection.BeginTransaction());
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(_connection.CreateCommand());
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        internal static string GetDataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;

            object value;
            builder.TryGetValue("Data Source", out value);
            return (string)value;
        }
    }
}
