/*
 * A composite collection of T: Add, Remove and removal for relocation all go through the ManyBase
 * helpers DoAdd and DoRemove, which apply a CompositeStrategy for the element type T.
 */
using System.Collections.Generic;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    internal class CompositeCollection<T> : ManyBase<T>, IComposite where T : class
    {
        /// <summary>
        /// With no master given, the base receives null.
        /// </summary>
        internal CompositeCollection(ITransactionCollectionHandler collectionHandler) : base(null, collectionHandler)
        {
        }

        internal CompositeCollection(IUnitOfWorkConcern master, ITransactionCollectionHandler collectionHandler) : base(master, collectionHandler)
        {
        }

        protected override void SetStrategy()
        {
            _strategy = new CompositeStrategy(_master, _entityContext, typeof(T));
        }

        #region ICollection<T>

        public override void Add(T item)
        {
            DoAdd(item);
        }

        public override bool Remove(T item)
        {
            return DoRemove(item);
        }

        #endregion

        #region IComposite

        void IComposite.RemoveForRelocate(object child)
        {
            // The cast throws InvalidCastException when the child is not a T; a null child passes
            // the cast as null.
            DoRemove((T)child);
        }

        #endregion
    }
}
