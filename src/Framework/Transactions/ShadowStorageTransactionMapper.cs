using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalsabex.ObjectLounge.Framework.Transactions
{
    /// <summary>
    /// Keeps, for one object, the committed value of each property that the writing transaction
    /// has changed: other threads read those values until the commit, and a rollback writes them
    /// back through the registered rollback actions.
    /// </summary>
    public class ShadowStorageTransactionMapper : IShadowStorageBehavior
    {
        private readonly TransactionManager _transactionManager;
        private readonly Dictionary<string, Action<object>> _rollbackActions = new Dictionary<string, Action<object>>();
        private readonly Dictionary<string, object> _backupProperties = new Dictionary<string, object>();
        private Transaction _transaction;

        public ShadowStorageTransactionMapper(TransactionManager transactionManager)
        {
            _transactionManager = transactionManager;
        }

        public IDictionary<string, object> BackupProperties
        {
            get { return _backupProperties; }
        }

        public void RegisterRollbackAction(string propertyName, Action<object> restoreValueMethod)
        {
            _rollbackActions[propertyName] = restoreValueMethod;
        }

        /// <summary>
        /// Only the first change of a property in a transaction is kept: that is the committed value.
        /// </summary>
        public void HandlePropertySet(string propertyName, object oldValue)
        {
            lock (_backupProperties)
            {
                if (!_backupProperties.ContainsKey(propertyName))
                    _backupProperties.Add(propertyName, oldValue);
            }
        }

        public void RestorePropertyValues()
        {
            KeyValuePair<string, object>[] backups;
            lock (_backupProperties)
            {
                backups = _backupProperties.ToArray();
            }

            foreach (var backup in backups)
                _rollbackActions[backup.Key](backup.Value);

            lock (_backupProperties)
            {
                _backupProperties.Clear();
            }
        }

        /// <summary>
        /// Gives the committed value of a property that the writing transaction has changed, to any
        /// thread but the writing one.
        /// </summary>
        internal bool TryGetCommittedValue<T>(string propertyName, out T value)
        {
            lock (_backupProperties)
            {
                object backup;
                if (_transaction != null && _transaction.Thread != Thread.CurrentThread && _backupProperties.TryGetValue(propertyName, out backup))
                {
                    value = (T)backup;
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Keeps the committed value and follows the writing transaction until it ends.
        /// </summary>
        internal void OnPropertyChanging(string propertyName, object newValue, object oldValue)
        {
            lock (_backupProperties)
            {
                if (_transaction == null)
                {
                    _transaction = _transactionManager.CurrentTransaction;
                    _transactionManager.Committing += OnCommitting;
                    _transactionManager.RollingBack += OnRollingBack;
                }
            }

            HandlePropertySet(propertyName, oldValue);
        }

        internal void OnPropertyChanged(string propertyName, object newValue, object oldValue)
        {
        }

        private void OnCommitting(object sender, TransactionEventArgs e)
        {
            if (e.Transaction != _transaction)
                return;

            lock (_backupProperties)
            {
                _backupProperties.Clear();
            }
            Release();
        }

        private void OnRollingBack(object sender, TransactionEventArgs e)
        {
            if (e.Transaction != _transaction)
                return;

            RestorePropertyValues();
            Release();
        }

        private void Release()
        {
            lock (_backupProperties)
            {
                _transactionManager.Committing -= OnCommitting;
                _transactionManager.RollingBack -= OnRollingBack;
                _transaction = null;
            }
        }
    }
}
