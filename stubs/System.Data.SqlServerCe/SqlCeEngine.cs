// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which has no package for Mono: it hands each call on to SQLite through Mono.Data.Sqlite.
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
            _connectionString = connectionString;
        }

        /// <summary>
        /// Creates the empty database file named by the connection string's Data Source.
        /// </summary>
        public void CreateDatabase()
        {
            // SQLite treats a zero-length file as an empty database.
            SqliteConnection.CreateFile(SqlCeConnection.GetDataSource(_connectionString));
        }

        public void Dispose()
        {
        }
    }
}
