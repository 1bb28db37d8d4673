// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not available on this machine: it hands each call on to SQLite through Mono.Data.Sqlite.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection to a database file, backed by a SQLite connection.
    /// </summary>
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly string _path;
        private readonly SqliteConnection _connection;

        public SqlCeConnection(string connectionString)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException(nameof(connectionString));
            }

            _path = GetDataSource(connectionString);

            var builder = new DbConnectionStringBuilder();
            builder["Data Source"] = _path;
            // Guids are bound and stored as 16-byte blobs, so a Guid parameter
            // matches a stored uniqueidentifier and reads back as System.Guid.
            builder["BinaryGUID"] = "True";
            _connection = new SqliteConnection(builder.ConnectionString);
        }

        internal SqliteConnection Inner
        {
            get { return _connection; }
        }

        public void Open()
        {
            // Unlike SQLite, SQL Server Compact never creates a file on Open.
            if (!File.Exists(_path))
            {
                throw new InvalidOperationException("The database file cannot be found: " + _path);
            }

            _connection.Open();
        }

        public void Close()
        {
            _connection.Close();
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
            if (!builder.TryGetValue("Data Source", out value) || string.IsNullOrEmpty(value as string))
            {
                throw new ArgumentException("The connection string has no Data Source.", nameof(connectionString));
            }

            return (string)value;
        }
    }
}
