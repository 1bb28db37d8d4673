/*
 * Implements ISyncProvider for tests without storing anything. Each PersistChanges call either
 * throws when FailPersisting is set, or appends a PersistedChanges snapshot to Commits. The
 * snapshot holds the inserted, updated and deleted entities plus their relationships. Close only
 * sets IsClosed, and Last returns the newest snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.SyncProvider;

namespace Zalsabex.ObjectLounge.Tests
{
    // A sync provider of the tests: it stores nothing and records what each commit hands it.
    public class RecordingSyncProvider : ISyncProvider
    {
        public readonly List<PersistedChanges> Commits = new List<PersistedChanges>();
        public bool IsClosed;
        public bool FailPersisting;

        public void Initialize(IInstanceFactory factory, Linker linker)
        {
        }

        public void PersistChanges(IEnumerable<IUnitOfWorkConcern> insertedEntities, IEnumerable<IUnitOfWorkConcern> updatedEntities,
            IEnumerable<IUnitOfWorkConcern> deletedEntities, Linker linker)
        {
            if (FailPersisting)
                throw new InvalidOperationException("The store is not available.");

            // The sequences are copied with ToArray. Relationships are looked up through the
            // linker for inserted and updated entities only, never for deleted ones.
            Commits.Add(new PersistedChanges
            {
                Inserted = insertedEntities.ToArray(),
                Updated = updatedEntities.ToArray(),
                Deleted = deletedEntities.ToArray(),
                Relationships = insertedEntities.Concat(updatedEntities).Select(linker.GetRelationship).ToArray()
            });
        }

        public void Close()
        {
            IsClosed = true;
        }

        public PersistedChanges Last
        {
            // Commits.Last throws InvalidOperationException when nothing has been committed yet.
            get { return Commits.Last(); }
        }
    }

    public class PersistedChanges
    {
        public IUnitOfWorkConcern[] Inserted;
        public IUnitOfWorkConcern[] Updated;
        public IUnitOfWorkConcern[] Deleted;
        public EntityRelationship[] Relationships;
    }
}
