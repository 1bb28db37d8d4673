/*
 * Per-entity hub that owns the concerns and routes property writes through the transaction
 * manager. The constructor builds the navigation, key management and validation concerns, and
 * setting Parent hands the proxy to those three. Rollback actions are only collected until
 * Initialize creates the shadow storage mapper and registers them there. Initialize then builds
 * change tracking from the spec, the parent and the initial operation, and runs validation rules
 * if asked. Parent must be set before Initialize, because change tracking and validation use it,
 * and rollback actions must be registered before it, because later ones are not passed on.
 * ExecutePropertySetter wraps each setter so shadow storage, change tracking and validation are
 * told before and after the change.
 */
using System;
using System.Collections.Generic;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.MetaModel;
using Zalsabex.ObjectLounge.Framework.Transactions;
using Zalsabex.ObjectLounge.Framework.Validation;

namespace Zalsabex.ObjectLounge.Framework.Proxy
{
    public class TransactionDispatcher
    {
        private readonly EntitySpec _entitySpec;
        /// <summary>
        /// Pairs of property name and restore callback, kept in registration order until Initialize
        /// forwards them to the shadow storage mapper.
        /// </summary>
        private readonly List<KeyValuePair<string, Action<object>>> _rollbackActions = new List<KeyValuePair<string, Action<object>>>();
        private readonly TransactionManager _transactionManager;
        private readonly SynchronizationOperation _initialSynchronizationOperation;
        private readonly bool _triggerValidationRules;
        /// <summary>
        /// Set only at the end of Initialize; until then, committed-value lookups report nothing.
        /// </summary>
        private bool _isInitialized;

        private ShadowStorageTransactionMapper _shadowStorageTransactionMapper;
        private ChangeTrackingConcern _changeTrackingConcern;
        private readonly KeyManagementConcern _keyManagementConcern;
        private readonly NavigationConcern _navigationConcern;
        private readonly ValidationConcern _validationConcern;
        private IProxy _parent;


        internal TransactionDispatcher(ModelSpec modelSpec, SynchronizationOperation initialSynchronizationOperation, TransactionManager transactionManager, Type parentBaseType, bool triggerValidationRules) 
        {
            _initialSynchronizationOperation = initialSynchronizationOperation;
            // The spec is looked up by the entity's base type, the type the model was built from.
            _entitySpec = modelSpec.EntitySpecs[parentBaseType];
            _transactionManager = transactionManager;
            _triggerValidationRules = triggerValidationRules;

            _navigationConcern = new NavigationConcern();
            _keyManagementConcern = new KeyManagementConcern();
            _validationConcern = new ValidationConcern(parentBaseType, _transactionManager);
        }

        internal IProxy Parent 
        {
            get
            {
                return _parent;
            }
            set
            {
                // Change tracking is not updated here; it receives the parent only once, when
                // Initialize constructs it.
                _parent = value;

                _keyManagementConcern.Parent = _parent;
                _navigationConcern.Parent = _parent;
                _validationConcern.Parent = _parent;
            }
        }

        internal void RegisterRollbackAction(string propertyName, Action<object> restoreValueMethod)
        {
            _rollbackActions.Add(new KeyValuePair<string, Action<object>>(propertyName, restoreValueMethod));
        }

        internal void Initialize()
        {
            _shadowStorageTransactionMapper = new ShadowStorageTransactionMapper(_transactionManager);
            foreach (var item in _rollbackActions)
                _shadowStorageTransactionMapper.RegisterRollbackAction(item.Key, item.Value);

            _changeTrackingConcern = new ChangeTrackingConcern(_entitySpec, _parent, _initialSynchronizationOperation, _shadowStorageTransactionMapper);

            if (_triggerValidationRules)
            {
                _validationConcern.TriggerRules();
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Returns null for ChangeTrackingConcern before Initialize has run; any type other than
        /// the four listed throws ArgumentException.
        /// </summary>
        internal object GetConcern(Type concernType)
        {
            if (concernType == typeof(ChangeTrackingConcern))
                return _changeTrackingConcern;
            if (concernType == typeof(KeyManagementConcern))
                return _keyManagementConcern;
            if (concernType == typeof(NavigationConcern))
                return _navigationConcern;
            if (concernType == typeof(ValidationConcern))
                return _validationConcern;

            throw new ArgumentException("Trying to get unknown concern type: " + concernType.Name, "concernType");
        }

        internal bool TryGetCommittedValue<T>(string propertyName, out T value)
        {
            // Before Initialize there is no shadow storage mapper, so callers see no committed
            // value and a default out value.
            if (!_isInitialized)
            {
                value = default(T);
                return false;
            }
            return _shadowStorageTransactionMapper.TryGetCommittedValue(propertyName, out value);
        }

        internal void ExecutePropertySetter(Action del, string propertyName, object newValue, object oldValue)
        {
            // The body uses the shadow mapper and change tracking, so property setters may only
            // run after Initialize.
            _transactionManager.HandlePropertyWriteRequest(() =>
            {
                // In a rollback, only the restoring setter runs, so restoring a value records no
                // new change and does not re-run validation.
                if (_transactionManager.IsRollingBack)
                {
                    // Prevents a cascade of events happening
                    del();
                    return;
                }

                // pre-processing
                _shadowStorageTransactionMapper.OnPropertyChanging(propertyName, newValue, oldValue);
                _changeTrackingConcern.OnPropertyChanging(propertyName, newValue, oldValue);
                _validationConcern.OnPropertyChanging(propertyName, newValue, oldValue);

                // The setter runs between the two notification phases; in both phases shadow
                // storage is told first and validation last.
                del();

                // post-prosessing
                _shadowStorageTransactionMapper.OnPropertyChanged(propertyName, newValue, oldValue);
                _changeTrackingConcern.OnPropertyChanged(propertyName, newValue, oldValue);
                // Validation runs after the value is stored, so its rules see the new value.
                _validationConcern.OnPropertyChanged(propertyName, newValue, oldValue);
            });
        }
    }
}
