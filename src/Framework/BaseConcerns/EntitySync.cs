using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// Base of the links and collections that join an entity, or the context, to other entities.
    /// Its contents change through the collection handler, so they take part in the transaction
    /// and roll back with it.
    /// </summary>
    internal abstract class EntitySync
    {
        protected readonly IUnitOfWorkConcern _master;
        protected readonly ITransactionCollectionHandler _collectionHandler;
        protected IMarkStrategy _strategy;
        protected EntityContext _entityContext;
        private readonly string _propertyName;

        protected EntitySync(IUnitOfWorkConcern master, ITransactionCollectionHandler collectionHandler)
        {
            _master = master;
            _collectionHandler = collectionHandler;
            // Brackets keep the name apart from the entity's own property names.
            _propertyName = "[" + GetTargetType().FullName + "]";
            _collectionHandler.RegisterRollbackAction(_propertyName, RestoreValue);
        }

        protected abstract Type GetTargetType();

        protected abstract void SetStrategy();

        protected abstract void RestoreValue(object value);

        /// <summary>
        /// The entities that the link or collection holds, as the writing thread sees them.
        /// </summary>
        internal abstract IEnumerable<IUnitOfWorkConcern> GetTargets();

        /// <summary>
        /// Puts loaded targets in place without marking anything.
        /// </summary>
        internal abstract void Load(IEnumerable<IUnitOfWorkConcern> targets);

        internal bool IsComposition
        {
            get { return _strategy is CompositeStrategy; }
        }

        /// <summary>
        /// Joins the sync to the context it works in and chooses its strategy.
        /// </summary>
        internal void Attach(EntityContext entityContext)
        {
            _entityContext = entityContext;
            SetStrategy();
        }

        /// <summary>
        /// Passes a change of the master's WillBeInDB on to every target.
        /// </summary>
        internal void StateChange(bool willBeInDB)
        {
            foreach (var target in GetTargets().ToArray())
            {
                _strategy.StateChange(target, willBeInDB);
            }
        }

        /// <summary>
        /// A root collection has no master and is always stored.
        /// </summary>
        protected bool MasterWillBeInDB
        {
            get { return _master == null || _master.ChangeTrackingConcern.WillBeInDB; }
        }

        protected bool IsRollingBack
        {
            get { return _entityContext.TransactionManager.IsRollingBack; }
        }

        protected void ExecuteWrite(Action del, object newValue, object oldValue)
        {
            _collectionHandler.ExecuteListOperation(del, _propertyName, newValue, oldValue);
        }

        protected bool TryGetCommittedValue(out object value)
        {
            return _collectionHandler.TryGetCommittedValue(_propertyName, out value);
        }
    }
}
