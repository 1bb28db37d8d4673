/*
 * Coordinates per-thread transactions and makes their property writes take turns through a single
 * write slot. Each thread may hold at most one transaction, kept in a shared list and found by the
 * calling thread. A write from a transaction that lacks the slot queues that transaction and
 * blocks on its StartWritingEvent until a background monitor thread, polling every 20 ms, hands a
 * free slot to the head of the queue. Commit and rollback remove the transaction from the list and
 * free the slot if it held it, with events raised around begin, commit and rollback.
 */
namespace Zalsabex.ObjectLounge.Framework.Transactions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Validation;
    using BaseConcerns;

    public sealed class TransactionManager : ITransactionHelper
    {
        public TransactionManager()
        {
            ValidationTransactionService = new ValidationTransactionService();
            // The monitor is a background thread, so its endless loop does not keep the process
            // alive.
            _writingTransactionMonitorThread = new Thread(MonitorThreadProc);
            _writingTransactionMonitorThread.IsBackground = true;
            _writingTransactionMonitorThread.Start();
            Thread.Sleep(50);
        }

        /// <summary>
        /// FIFO of transactions blocked on a write; locking this queue also guards
        /// _currentWritingTransaction.
        /// </summary>
        private readonly Queue<Transaction> _waitingTransactions = new Queue<Transaction>();
        private readonly List<Transaction> _transactions = new List<Transaction>();
        /// <summary>
        /// Null while the slot is free; only the monitor thread assigns it, and only commit or
        /// rollback by the holder clears it.
        /// </summary>
        private Transaction _currentWritingTransaction;
        private readonly Thread _writingTransactionMonitorThread;

        public IEnumerable<Transaction> Transactions { get { return _transactions; } }

        // Per thread, so a rollback does not make another thread's writes skip shadow storage.
        private readonly ThreadLocal<bool> _isRollingBack = new ThreadLocal<bool>();

        public Transaction CurrentTransaction
        {
            get
            {
                lock (_transactions)
                {
                    // Yields null when the calling thread has no transaction.
                    return _transactions.FirstOrDefault(it => it.Thread == Thread.CurrentThread);
                }
            }
        }

        public bool HasTransaction { get { return CurrentTransaction != null; } }

        public bool IsRollingBack
        {
            get { return _isRollingBack.Value; }
            // Setting true from false raises RollingBack; every other assignment, even false to
            // false or true to true, raises RolledBack.
            set
            {
                if (_isRollingBack.Value == false && value == true)
                {
                    _isRollingBack.Value = value;
                    OnRollingBack();
                }
                else
                {
                    _isRollingBack.Value = value;
                    OnRolledBack();
                }
            }
        }

        /// <summary>
        /// Beginning is raised after the add and inside the lock, so CurrentTransaction in its
        /// arguments resolves to the new transaction.
        /// </summary>
        public Transaction BeginTransaction()
        {
            Transaction transaction = null;

            lock (_transactions)
            {
                AssertNotRunning();

                transaction = new Transaction(this);

                _transactions.Add(transaction);

                OnBeginning();
            }

            return transaction;
        }

        /// <summary>
        /// If del or Commit throws, the transaction is rolled back and the original exception
        /// rethrown.
        /// </summary>
        public void ExecuteTransaction(Action del)
        {
            var trans = BeginTransaction();

            try
            {
                del();
                trans.Commit();
            }
            catch
            {
                trans.Rollback();
                throw;
            }
        }

        /// <summary>
        /// True while the transaction holds the write slot.
        /// </summary>
        internal bool IsWriting(Transaction transaction)
        {
            return _currentWritingTransaction == transaction;
        }

        /// <summary>
        /// Even when the slot is free and nobody waits, a writer without the slot still queues and
        /// waits for the monitor's next pass. Example: A holds the slot and B writes, so B is
        /// queued and blocks; A commits and frees the slot; within about 20 ms the monitor dequeues
        /// B and signals it, and B runs del.
        /// </summary>
        internal void HandlePropertyWriteRequest(Action del)
        {
            AssertRunning();

            var mustWait = false;
            // Looked up before the queue lock, as a rollback takes the two locks the other way.
            var currentTransaction = CurrentTransaction;

            lock (_waitingTransactions)
            {
                if (_currentWritingTransaction == currentTransaction)
                {
                    del();
                }
                else
                {
                    mustWait = true;
                    _waitingTransactions.Enqueue(currentTransaction);
                }
            }

            if (mustWait)
            {
                // Waiting happens outside the queue lock, since the monitor needs that lock to
                // signal.
                currentTransaction.StartWritingEvent.WaitOne();
                del();
            }
        }



        internal event EventHandler<TransactionEventArgs> Beginning;
        private void OnBeginning()
        {
            if (Beginning != null) Beginning(this, new TransactionEventArgs(CurrentTransaction));
        }

        internal event EventHandler<TransactionEventArgs> RollingBack;
        private void OnRollingBack()
        {
            if (RollingBack != null) RollingBack(this, new TransactionEventArgs(CurrentTransaction));
        }

        internal event EventHandler RolledBack;
        private void OnRolledBack()
        {
            if (RolledBack != null) RolledBack(this, new EventArgs());
        }

        internal event EventHandler<TransactionEventArgs> Committing;
        private void OnCommitting()
        {
            if (Committing != null) Committing(this, new TransactionEventArgs(CurrentTransaction));
        }



        void ITransactionHelper.Rollback(Transaction transaction)
        {
            lock (_transactions)
            {
                // The flag brackets the removal, so RollingBack fires while CurrentTransaction
                // still finds this transaction on its owning thread and RolledBack fires after it
                // is gone.
                IsRollingBack = true;
                _transactions.Remove(transaction);
                IsRollingBack = false;
            }

            lock (_waitingTransactions)
            {
                // Freeing the slot lets the monitor thread pass writing to the next queued unit on
                // its next pass; a unit that never wrote leaves the slot to its holder.
                if (_currentWritingTransaction == transaction)
                    _currentWritingTransaction = null;
            }
        }

        void ITransactionHelper.Commit(Transaction transaction)
        {
            lock (_transactions)
            {
                // Committing is raised before removal so that, on the owning thread, its arguments
                // still carry this transaction.
                OnCommitting();
                _transactions.Remove(transaction);
            }

            lock (_waitingTransactions)
            {
                if (_currentWritingTransaction == transaction)
                    _currentWritingTransaction = null;
            }
        }



        public IValidationTransactionService ValidationTransactionService { get; private set; }



        private void AssertNotRunning()
        {
            if (HasTransaction)
            {
                throw BaseConcerns.Error.TransactionRunning();
            }
        }

        private void AssertRunning()
        {
            if (HasTransaction == false)
            {
                throw BaseConcerns.Error.TransactionNotRunning();
            }
        }

        private void MonitorThreadProc()
        {
            while (true)
            {
                lock (_waitingTransactions)
                {
                    // The slot passes on only once it is free; at most one queued transaction is
                    // released per pass.
                    if (_currentWritingTransaction == null && _waitingTransactions.Count > 0)
                    {
                        var trans = _waitingTransactions.Dequeue();

                        _currentWritingTransaction = trans;
                        _currentWritingTransaction.StartWritingEvent.Set();
                    }
                }

                Thread.Sleep(20);
            }
        }
    }
}
