using System.Threading;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.Transactions
{
    /// <summary>
    /// A unit of work of one thread, begun by the transaction manager; it ends by Commit or
    /// Rollback, once.
    /// </summary>
    public class Transaction
    {
        private readonly ITransactionHelper _transactionHelper;
        private bool _isCommitted;
        private bool _isRolledBack;

        internal Transaction(TransactionManager transactionManager)
        {
            _transactionHelper = transactionManager;
            Thread = Thread.CurrentThread;
            StartWritingEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// The thread that began the transaction.
        /// </summary>
        public Thread Thread { get; private set; }

        /// <summary>
        /// Set when the transaction is given the write slot.
        /// </summary>
        internal EventWaitHandle StartWritingEvent { get; private set; }

        public void Commit()
        {
            AssertActive();
            _transactionHelper.Commit(this);
            _isCommitted = true;
        }

        public void Rollback()
        {
            AssertActive();
            _transactionHelper.Rollback(this);
            _isRolledBack = true;
        }

        private void AssertActive()
        {
            if (_isCommitted)
                throw Error.TransactionCommitted();
            if (_isRolledBack)
                throw Error.TransactionRolledBack();
        }
    }
}
