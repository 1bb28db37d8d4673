using System;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// Provides key managment of entities for an entity context.
    /// </summary>
    public class KeyManagementConcern : ConcernBase<IUnitOfWorkConcern>
    {
        internal KeyManagementConcern() {}

        /// <summary>
        /// Must be set before EntityID is read, or the read throws a NullReferenceException.
        /// </summary>
        internal Func<Guid> EntityIDGetMethod { private get; set; }

        internal Guid EntityID
        {
            get { return EntityIDGetMethod(); }
        }
    }
}
