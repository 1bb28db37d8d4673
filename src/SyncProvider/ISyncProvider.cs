/*
 * Storage back end contract: Initialize receives an instance factory and linker, PersistChanges
 * takes inserted, updated and deleted entities together with a linker, and Close ends use.
 */
using System.Collections.Generic;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.SyncProvider
{
    public interface ISyncProvider
    {
        void Initialize(IInstanceFactory factory, Linker linker);
        void PersistChanges(
            IEnumerable<IUnitOfWorkConcern> insertedEntities,
            IEnumerable<IUnitOfWorkConcern> updatedEntities,
            IEnumerable<IUnitOfWorkConcern> deletedEntities,
            Linker linker);
        void Close();
    }
}
