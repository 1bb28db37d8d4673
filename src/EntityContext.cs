using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.MetaModel;
using Zalsabex.ObjectLounge.Framework.Proxy;
using Zalsabex.ObjectLounge.Framework.Transactions;
using Zalsabex.ObjectLounge.SyncProvider;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Holds the entities of one application context in memory: it reads the model, creates the
    /// entities, gives the context its collections and hands each commit to the sync provider.
    /// </summary>
    public abstract class EntityContext : ITransactionCollectionHandler, IInstanceFactory
    {
        private readonly ISyncProvider _syncProvider;
        private readonly object _applicationContext;
        private readonly List<IProxy> _entities = new List<IProxy>();
        private readonly Dictionary<Type, EntitySync> _entityCollections = new Dictionary<Type, EntitySync>();
        private TransactionManager _transactionManager;
        private ProxyGenerator _proxyGenerator;
        private ShadowStorageTransactionMapper _shadowStorageTransactionMapper;
        private Linker _linker;
        private bool _isStarted;

        protected EntityContext(ISyncProvider syncProvider, object applicationContext)
        {
            _syncProvider = syncProvider;
            _applicationContext = applicationContext;
        }

        public ModelSpec ModelSpec { get; private set; }

        public TransactionManager TransactionManager
        {
            get
            {
                AssertStarted();
                return _transactionManager;
            }
        }

        /// <summary>
        /// Reads the model, gives each entity collection of the application context its collection
        /// and lets the sync provider load the stored entities.
        /// </summary>
        public void Start()
        {
            if (_isStarted)
                throw Error.ContextAlreadyStarted();

            ModelSpec = new ModelSpec(_applicationContext.GetType());
            _transactionManager = new TransactionManager();
            _proxyGenerator = new ProxyGenerator(ModelSpec, _transactionManager);
            _shadowStorageTransactionMapper = new ShadowStorageTransactionMapper(_transactionManager);
            _transactionManager.Committing += OnCommitting;

            foreach (var collectionSpec in ModelSpec.ApplicationContextSpec.ApplicationContextCollectionSpecs)
            {
                var collection = (EntitySync)Activator.CreateInstance(typeof(CompositeCollection<>).MakeGenericType(collectionSpec.EntityType),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);
                collection.Attach(this);
                _entityCollections.Add(collectionSpec.EntityType, collection);
                collectionSpec.CollectionProperty.SetValue(_applicationContext, collection, null);
            }

            _linker = new Linker(this);
            _isStarted = true;
            _syncProvider.Initialize(this, _linker);

            // Loaded entities are validated once their fields and links are in place.
            foreach (var entity in _entities)
                entity.ValidationConcern.TriggerRules();
        }

        public void Close()
        {
            _syncProvider.Close();
        }

        /// <summary>
        /// Creates a new entity, not in the store until it is added to a collection or link that is.
        /// </summary>
        public TEntity CreateInstance<TEntity>() where TEntity : class
        {
            return (TEntity)CreateEntity(typeof(TEntity), SynchronizationOperation.Deleted, true);
        }

        /// <summary>
        /// Creates an entity that the sync provider reads from the store.
        /// </summary>
        IProxy IInstanceFactory.CreateInstance(Type type)
        {
            return CreateEntity(type, SynchronizationOperation.Nothing, false);
        }

        /// <summary>
        /// Every entity of the type that is or will be in the store, composed children included.
        /// </summary>
        public IEnumerable<IUnitOfWorkConcern> GetEntityCollection(Type entityType)
        {
            AssertStarted();
            lock (_entities)
            {
                return _entities
                    .Where(it => it.GetType().BaseType == entityType && it.ChangeTrackingConcern.WillBeInDB)
                    .Cast<IUnitOfWorkConcern>()
                    .ToArray();
            }
        }

        internal EntitySync GetRootCollection(Type entityType)
        {
            return _entityCollections[entityType];
        }

        private IProxy CreateEntity(Type type, SynchronizationOperation initialSynchronizationOperation, bool triggerValidationRules)
        {
            AssertStarted();

            var proxy = _proxyGenerator.CreateProxy(type, initialSynchronizationOperation, triggerValidationRules);
            foreach (var entitySync in proxy.NavigationConcern.EntitySyncs.Values)
                entitySync.Attach(this);
            proxy.Initialize();

            var entitySpec = ModelSpec.EntitySpecs[type];
            if (entitySpec.HasApplicationContext)
                entitySpec.ApplicationContextProperty.SetValue(proxy, _applicationContext, null);

            lock (_entities)
            {
                _entities.Add(proxy);
            }
            return proxy;
        }

        /// <summary>
        /// Hands the marks of the writing transaction to the sync provider; after that the marked
        /// entities count as stored, or as deleted.
        /// </summary>
        private void OnCommitting(object sender, TransactionEventArgs e)
        {
            if (!_transactionManager.IsWriting(e.Transaction))
                return;

            IProxy[] entities;
            lock (_entities)
            {
                entities = _entities.ToArray();
            }

            var inserted = GetMarked(entities, SynchronizationOperation.Inserted);
            var updated = GetMarked(entities, SynchronizationOperation.Updated);
            var deleted = GetMarked(entities, SynchronizationOperation.Deleted);
            if (inserted.Length + updated.Length + deleted.Length == 0)
                return;

            _syncProvider.PersistChanges(inserted, updated, deleted, _linker);

            foreach (var entity in inserted.Concat(updated).Concat(deleted))
                entity.ChangeTrackingConcern.AcceptChanges();
        }

        private static IUnitOfWorkConcern[] GetMarked(IEnumerable<IProxy> entities, SynchronizationOperation synchronizationOperation)
        {
            return entities.Where(it => it.ChangeTrackingConcern.SynchronizationOperation == synchronizationOperation).Cast<IUnitOfWorkConcern>().ToArray();
        }

        private void AssertStarted()
        {
            if (!_isStarted)
                throw Error.ContextNotStarted();
        }

        #region ITransactionCollectionHandler

        // The context is the handler of its own root collections.

        void ITransactionCollectionHandler.ExecuteListOperation(Action del, string propertyName, object newValue, object oldValue)
        {
            _transactionManager.HandlePropertyWriteRequest(() =>
            {
                _shadowStorageTransactionMapper.OnPropertyChanging(propertyName, newValue, oldValue);
                del();
            });
        }

        bool ITransactionCollectionHandler.TryGetCommittedValue(string propertyName, out object value)
        {
            return _shadowStorageTransactionMapper.TryGetCommittedValue(propertyName, out value);
        }

        void ITransactionCollectionHandler.RegisterRollbackAction(string propertyName, Action<object> restoreValueMethod)
        {
            _shadowStorageTransactionMapper.RegisterRollbackAction(propertyName, restoreValueMethod);
        }

        #endregion
    }
}
