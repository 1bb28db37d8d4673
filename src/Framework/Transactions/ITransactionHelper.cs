/*
 * Performs commit or rollback on a given Transaction.
 */
namespace Zalsabex.ObjectLounge.Framework.Transactions
{
    public interface ITransactionHelper
    {
        void Rollback(Transaction transaction);
        void Commit(Transaction transaction);
    }
}
