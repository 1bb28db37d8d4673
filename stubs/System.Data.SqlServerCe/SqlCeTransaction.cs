// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which has no package for Mono: it hands each call on to SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A transaction on a connection, backed by a SQLite transaction.
    /// Disposing it without committing rolls it back.
    /// </summary>
    public sealed class SqlCeTransaction : IDisposable
    {
        private readonly SqliteTransaction _transaction;
        private bool _finished;

        internal SqlCeTransaction(SqliteTransaction transaction)
        {
            _transaction = transaction;
        }

        internal SqliteTransaction Inner
        {
            get { return _transaction; }
        }

        public void Commit()
        {
            _transaction.Commit();
            _finished = true;
        }

        public void Dispose()
        {
            if (!_finished)
            {
                _finished = true;
                _transaction.Rollback();
            }

            _transaction.Dispose();
        }
    }
}
