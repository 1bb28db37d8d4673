using System;
using System.Runtime.CompilerServices;
using Zalsabex.ObjectLounge.Framework.Proxy;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// Typed layer over OneBase: stored values are cast to T on read and asserted to be proxies on
    /// write.
    /// </summary>
    internal abstract class OneBase<T> : OneBase where T : class
    {
        public OneBase(IUnitOfWorkConcern master) : base(master) { }

        protected override Type GetTargetType()
        {
            return typeof(T);
        }

        public T GetValue()
        {
            IUnitOfWorkConcern value = base.GetValue();
            return (value == null) ? null : (T)base.GetValue();
        }

        public void SetValue(T value)
        {
            base.SetValue(value.AssertIsProxy(true));
        }
        
        #region BeforeValueSet Event
        /// <summary>
        /// Synchronized makes adding and removing handlers lock on the instance.
        /// </summary>
        [method: MethodImpl(MethodImplOptions.Synchronized)]
        public event EventHandler<EntityChangingEventArgs<T>> BeforeValueSet;

        protected override void OnBeforeValueSet(IUnitOfWorkConcern value)
        {
            // A null value casts to a null T, so handlers must expect null.
            var e = new EntityChangingEventArgs<T>((T)value);
            if (BeforeValueSet != null)
                BeforeValueSet(this, e);
        }
        #endregion
    }
}
