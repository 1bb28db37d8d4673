/*
 * Event data naming a changed property and the entity that owns it; both are fixed at
 * construction.
 */
using System;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.Proxy
{
    public class EntityPropertyChangedEventArgs : EventArgs
    {
        public EntityPropertyChangedEventArgs(string propertyName, IUnitOfWorkConcern entity)
        {
            PropertyName = propertyName;
            Entity = entity;
        }

        public string PropertyName { get; private set; }
        public IUnitOfWorkConcern Entity { get; private set; }
    }
}
