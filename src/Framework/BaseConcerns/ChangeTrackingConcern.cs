using System.Collections.Generic;
using Zalsabex.ObjectLounge.Framework.MetaModel;
using Zalsabex.ObjectLounge.Framework.Proxy;
using Zalsabex.ObjectLounge.Framework.Transactions;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// Knows whether an entity is in the store and what the next commit must do with it. Marks are
    /// kept in the entity's shadow storage, so they roll back with the transaction.
    /// </summary>
    public class ChangeTrackingConcern
    {
        private const string SynchronizationOperationPropertyName = "[SynchronizationOperation]";

        private readonly IProxy _parent;
        private readonly ShadowStorageTransactionMapper _shadowStorageTransactionMapper;
        private readonly HashSet<string> _updateTriggerPropertyNames;
        private SynchronizationOperation _synchronizationOperation;
        private bool _isInDB;

        /// <summary>
        /// The initial operation is Nothing for an entity read from the store and Deleted for a new
        /// one, which is not in the store; either way nothing is marked yet.
        /// </summary>
        internal ChangeTrackingConcern(EntitySpec entitySpec, IProxy parent, SynchronizationOperation initialSynchronizationOperation,
            ShadowStorageTransactionMapper shadowStorageTransactionMapper)
        {
            _parent = parent;
            _shadowStorageTransactionMapper = shadowStorageTransactionMapper;
            _updateTriggerPropertyNames = new HashSet<string>(entitySpec.UpdateTriggerPropertyNames);
            _isInDB = initialSynchronizationOperation == SynchronizationOperation.Nothing;
            _synchronizationOperation = SynchronizationOperation.Nothing;

            _shadowStorageTransactionMapper.RegisterRollbackAction(SynchronizationOperationPropertyName,
                value => _synchronizationOperation = (SynchronizationOperation)value);
        }

        /// <summary>
        /// What the next commit must do with the entity.
        /// </summary>
        public SynchronizationOperation SynchronizationOperation
        {
            get { return _synchronizationOperation; }
        }

        /// <summary>
        /// True if the entity will be in the store after the next commit.
        /// </summary>
        public bool WillBeInDB
        {
            get
            {
                switch (_synchronizationOperation)
                {
                    case SynchronizationOperation.Inserted:
                    case SynchronizationOperation.Updated:
                        return true;
                    case SynchronizationOperation.Deleted:
                        return false;
                    default:
                        return _isInDB;
                }
            }
        }

        internal void MarkForInsert()
        {
            switch (_synchronizationOperation)
            {
                case SynchronizationOperation.Nothing:
                    if (_isInDB)
                        throw Error.EntityAlreadyInserted(_parent);
                    SetSynchronizationOperation(SynchronizationOperation.Inserted);
                    break;
                case SynchronizationOperation.Deleted:
                    // A stored entity removed and added again in one transaction stays in the store.
                    SetSynchronizationOperation(SynchronizationOperation.Updated);
                    break;
                case SynchronizationOperation.Inserted:
                case SynchronizationOperation.Updated:
                    throw Error.EntityAlreadyInserted(_parent);
                default:
                    throw Error.EntityStateUnknown(_parent, Error.EntityStateOperation.Insert, _synchronizationOperation);
            }
        }

        internal void MarkForUpdate()
        {
            switch (_synchronizationOperation)
            {
                case SynchronizationOperation.Nothing:
                    if (!_isInDB)
                        throw Error.InvalidEntityStateOperation(_parent, Error.EntityStateOperation.Update, _synchronizationOperation);
                    SetSynchronizationOperation(SynchronizationOperation.Updated);
                    break;
                case SynchronizationOperation.Inserted:
                case SynchronizationOperation.Updated:
                    break;
                case SynchronizationOperation.Deleted:
                    throw Error.InvalidEntityStateOperation(_parent, Error.EntityStateOperation.Update, _synchronizationOperation);
                default:
                    throw Error.EntityStateUnknown(_parent, Error.EntityStateOperation.Update, _synchronizationOperation);
            }
        }

        internal void MarkForDelete()
        {
            switch (_synchronizationOperation)
            {
                case SynchronizationOperation.Nothing:
                    if (!_isInDB)
                        throw Error.InvalidEntityStateOperation(_parent, Error.EntityStateOperation.Delete, _synchronizationOperation);
                    SetSynchronizationOperation(SynchronizationOperation.Deleted);
                    break;
                case SynchronizationOperation.Inserted:
                    // Never stored, so there is nothing to delete.
                    SetSynchronizationOperation(SynchronizationOperation.Nothing);
                    break;
                case SynchronizationOperation.Updated:
                    SetSynchronizationOperation(SynchronizationOperation.Deleted);
                    break;
                case SynchronizationOperation.Deleted:
                    throw Error.InvalidEntityStateOperation(_parent, Error.EntityStateOperation.Delete, _synchronizationOperation);
                default:
                    throw Error.EntityStateUnknown(_parent, Error.EntityStateOperation.Delete, _synchronizationOperation);
            }
        }

        /// <summary>
        /// Called once the sync provider has stored the marked change.
        /// </summary>
        internal void AcceptChanges()
        {
            _isInDB = WillBeInDB;
            _synchronizationOperation = SynchronizationOperation.Nothing;
        }

        internal void OnPropertyChanging(string propertyName, object newValue, object oldValue)
        {
        }

        internal void OnPropertyChanged(string propertyName, object newValue, object oldValue)
        {
            if (WillBeInDB && _updateTriggerPropertyNames.Contains(propertyName))
                MarkForUpdate();
        }

        /// <summary>
        /// When the entity's WillBeInDB flips, every link and collection of it hears of it; the
        /// compositions pass insert and delete down to their children.
        /// </summary>
        private void SetSynchronizationOperation(SynchronizationOperation synchronizationOperation)
        {
            var willBeInDB = WillBeInDB;
            _shadowStorageTransactionMapper.OnPropertyChanging(SynchronizationOperationPropertyName, synchronizationOperation, _synchronizationOperation);
            _synchronizationOperation = synchronizationOperation;

            if (WillBeInDB != willBeInDB)
            {
                foreach (var entitySync in _parent.NavigationConcern.EntitySyncs.Values)
                {
                    entitySync.StateChange(WillBeInDB);
                }
            }
        }
    }
}
