/*
 * Runs a list operation for a named property with new and old values, reads committed values, and
 * registers per-property rollback restorers.
 */
using System;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    public interface ITransactionCollectionHandler
    {
        void ExecuteListOperation(Action del, string propertyName, object newValue, object oldValue);
        bool TryGetCommittedValue(string propertyName, out object value);
        void RegisterRollbackAction(string propertyName, Action<object> restoreValueMethod);
    }
}
