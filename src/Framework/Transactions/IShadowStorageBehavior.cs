/*
 * Keeps old property values by name when properties are set, exposes them, and restores them, with
 * per-property restore callbacks registrable.
 */
using System;
using System.Collections.Generic;

namespace Zalsabex.ObjectLounge.Framework.Transactions
{
    public interface IShadowStorageBehavior
    {
        void RegisterRollbackAction(string propertyName, Action<object> restoreValueMethod);
        IDictionary<string, object> BackupProperties { get; }
        void HandlePropertySet(string propertyName, object oldValue);
        void RestorePropertyValues();
    }
}
