// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which has no package for Mono: it hands each call on to SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// The parameters of a command, named like @p0.
    /// </summary>
    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection _parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        public void AddWithValue(string parameterName, object value)
        {
            _parameters.Add(new SqliteParameter(parameterName, value ?? DBNull.Value));
        }
    }
}
