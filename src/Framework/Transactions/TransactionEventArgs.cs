using System;

namespace Zalsabex.ObjectLounge.Framework.Transactions
{
    /// <summary>
    /// Names the transaction an event refers to.
    /// </summary>
    public class TransactionEventArgs : EventArgs
    {
        public TransactionEventArgs(Transaction transaction)
        {
            Transaction = transaction;
        }

        public Transaction Transaction { get; private set; }
    }
}
