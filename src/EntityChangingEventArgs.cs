/*
 * Event data carrying one entity of type T; OneBase<T> raises it with the incoming link target
 * before that target is stored.
 */
using System;

namespace Zalsabex.ObjectLounge
{
    public class EntityChangingEventArgs<T> : EventArgs
    {
        public T Entity { get; private set; }

        public EntityChangingEventArgs(T entity)
        {
            Entity = entity;
        }
    }
}
