// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which has no package for Mono: it hands each call on to SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Reads the rows of a query, backed by a SQLite data reader.
    /// </summary>
    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public int FieldCount
        {
            get { return _reader.FieldCount; }
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public string GetName(int ordinal)
        {
            return _reader.GetName(ordinal);
        }

        public bool IsDBNull(int ordinal)
        {
            return _reader.IsDBNull(ordinal);
        }

        public object GetValue(int ordinal)
        {
            // Mono.Data.Sqlite already maps each value by the column's declared
            // type: uniqueidentifier to Guid, bit to bool, datetime to DateTime,
            // int to int, bigint to long, float to double, numeric to decimal.
            return _reader.GetValue(ordinal);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
