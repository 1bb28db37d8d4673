/*
 * Base for links that hold at most one target. OneBase keeps the untyped target and sends each
 * change through ExecuteWrite along with the new and old values. Inside that write it raises the
 * before-set hook, runs the strategy's Remove on the old target and Add on the new one, and then
 * stores the new target. Readers get the committed target when one exists and the writer's field
 * otherwise. OneBase<T> adds the typed accessors, reports T as the target type and exposes the
 * BeforeValueSet event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalsabex.ObjectLounge.Framework.Proxy;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// A link to at most one entity. Setting it runs the strategy: the old target is removed and the
    /// new one added, within the transaction of the writing thread.
    /// </summary>
    internal abstract class OneBase : EntitySync
    {
        /// <summary>
        /// The target as the writing thread sees it; RestoreValue puts the previous target back
        /// here during a rollback.
        /// </summary>
        private IUnitOfWorkConcern _value;

        protected OneBase(IUnitOfWorkConcern master) : base(master, (ITransactionCollectionHandler)master) { }

        /// <summary>
        /// Other threads see the committed target while the writing transaction runs.
        /// </summary>
        public IUnitOfWorkConcern GetValue()
        {
            object committedValue;
            return TryGetCommittedValue(out committedValue) ? (IUnitOfWorkConcern)committedValue : _value;
        }

        public void SetValue(IUnitOfWorkConcern value)
        {
            var oldValue = _value;
            // This is a reference comparison, so setting the same target again runs no strategy
            // and starts no write.
            if (oldValue == value)
                return;

            ExecuteWrite(() =>
            {
                // A rollback only puts the old target back; the strategies ran when it was set.
                if (!IsRollingBack)
                {
                    OnBeforeValueSet(value);
                    // Read once so that Remove and Add receive the same master state.
                    var willBeInDB = MasterWillBeInDB;
                    // Removal runs before addition, so if Remove throws (for example, the
                    // composite aggregation check), Add never runs and _value keeps the old
                    // target.
                    if (oldValue != null)
                        _strategy.Remove(oldValue, willBeInDB);
                    if (value != null)
                        _strategy.Add(value, willBeInDB);
                }
                _value = value;
            }, value, oldValue);
        }

        protected abstract void OnBeforeValueSet(IUnitOfWorkConcern value);

        internal bool HasValue(IUnitOfWorkConcern value)
        {
            // Compares against the writer's field, not the committed target.
            return _value == value;
        }

        internal override IEnumerable<IUnitOfWorkConcern> GetTargets()
        {
            return _value == null ? new IUnitOfWorkConcern[0] : new[] { _value };
        }

        internal override void Load(IEnumerable<IUnitOfWorkConcern> targets)
        {
            // SingleOrDefault loads null from an empty sequence and throws
            // InvalidOperationException when given more than one target.
            _value = targets.SingleOrDefault();
        }

        protected override void RestoreValue(object value)
        {
            _value = (IUnitOfWorkConcern)value;
        }
    }

    internal abstract class OneBase<T> : OneBase where T : class
    {
        public OneBase(IUnitOfWorkConcern master) : base(master) { }

        protected override Type GetTargetType()
        {
            return typeof(T);
        }

        public new T GetValue()
        {
            IUnitOfWorkConcern value = base.GetValue();
            return (value == null) ? null : (T)value;
        }

        public void SetValue(T value)
        {
            base.SetValue(value.AssertIsProxy(true));
        }
        
        #region BeforeValueSet Event
        [method: MethodImpl(MethodImplOptions.Synchronized)]
        public event EventHandler<EntityChangingEventArgs<T>> BeforeValueSet;

        protected override void OnBeforeValueSet(IUnitOfWorkConcern value)
        {
            var e = new EntityChangingEventArgs<T>((T)value);
            // The event carries the incoming target, which is null when the link is being cleared.
            if (BeforeValueSet != null)
                BeforeValueSet(this, e);
        }
        #endregion
    }
}
