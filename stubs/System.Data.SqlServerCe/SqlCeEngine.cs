// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not available on this machine: it hands each call on to SQLite through Mono.Data.Sqlite.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Creates SQL Server Compact database files; here an empty SQLite file.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException(nameof(connectionString));
            }

            _connectionString = connectionString;
        }

        /// <summary>
        /// Creates the empty database file named by the connection string's Data Source.
        /// Refuses to overwrite an existing file.
        /// </summary>
        public void CreateDatabase()
        {
            string path = SqlCeConnection.GetDataSource(_connectionString);
            if (File.Exists(path))
            {
                throw new InvalidOperationException("The database file already exists: " + path);
            }

            // SQLite treats a zero-length file as an empty database.
            SqliteConnection.CreateFile(path);
        }

        public void Dispose()
        {
        }
    }
}
