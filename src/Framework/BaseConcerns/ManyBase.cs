using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalsabex.ObjectLounge.Framework.Proxy;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// A collection of entities. Adding and removing run the strategy within the transaction of the
    /// writing thread; other threads see the committed contents until the commit.
    /// </summary>
    internal abstract class ManyBase<T> : EntitySync, ICollection<T> where T : class
    {
        /// <summary>
        /// The contents as the writing thread sees them. Every access locks the list, because other
        /// threads read it through VisibleItems.
        /// </summary>
        private readonly List<T> _items = new List<T>();

        protected ManyBase(IUnitOfWorkConcern master, ITransactionCollectionHandler collectionHandler)
            : base(master, collectionHandler)
        {
        }

        protected override Type GetTargetType()
        {
            return typeof(T);
        }

        /// <summary>
        /// While a write is pending, readers on other threads get the committed array. Otherwise
        /// they get a copy, so enumerating never sees a later change.
        /// </summary>
        private T[] VisibleItems
        {
            get
            {
                object committedItems;
                if (TryGetCommittedValue(out committedItems))
                    return (T[])committedItems;

                lock (_items)
                {
                    return _items.ToArray();
                }
            }
        }

        protected void DoAdd(T item)
        {
            var child = item.AssertIsProxy(false);
            T[] oldItems;
            lock (_items)
            {
                // Adding an item that is already present throws, so the collection never holds
                // duplicates.
                if (_items.Contains(item))
                    throw Error.CollectionElementInconsistent(_master, item, true);
                oldItems = _items.ToArray();
            }

            ExecuteWrite(() =>
            {
                // The strategy runs before the list changes. If it throws, _items keeps its old
                // contents.
                _strategy.Add(child, MasterWillBeInDB);
                lock (_items)
                {
                    _items.Add(item);
                }
            }, oldItems.Concat(new[] { item }).ToArray(), oldItems);
        }

        /// <summary>
        /// Returns false, changing nothing, when the item is not in the collection.
        /// </summary>
        protected bool DoRemove(T item)
        {
            var child = item.AssertIsProxy(false);
            T[] oldItems;
            lock (_items)
            {
                if (!_items.Contains(item))
                    return false;
                oldItems = _items.ToArray();
            }

            ExecuteWrite(() =>
            {
                _strategy.Remove(child, MasterWillBeInDB);
                lock (_items)
                {
                    _items.Remove(item);
                }
            }, oldItems.Where(it => it != item).ToArray(), oldItems);
            return true;
        }

        internal override IEnumerable<IUnitOfWorkConcern> GetTargets()
        {
            lock (_items)
            {
                // Returns a copy, so callers can iterate after the lock is released.
                return _items.Cast<IUnitOfWorkConcern>().ToArray();
            }
        }

        internal override void Load(IEnumerable<IUnitOfWorkConcern> targets)
        {
            lock (_items)
            {
                // Appends without the duplicate check that DoAdd makes.
                _items.AddRange(targets.Cast<T>());
            }
        }

        protected override void RestoreValue(object value)
        {
            lock (_items)
            {
                _items.Clear();
                _items.AddRange((T[])value);
            }
        }

        #region ICollection<T>

        public abstract void Add(T item);

        public abstract bool Remove(T item);

        /// <summary>
        /// Iterates a copy, so each Remove may change _items. Each removal is its own write.
        /// </summary>
        public void Clear()
        {
            foreach (var item in GetTargets().Cast<T>())
            {
                Remove(item);
            }
        }

        public bool Contains(T item)
        {
            return VisibleItems.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            VisibleItems.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return VisibleItems.Length; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)VisibleItems).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
