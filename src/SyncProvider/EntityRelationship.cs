/*
 * Pairs an entity with its relationship holders, each listing target ids of one type; both values
 * are set once at construction.
 */
using System.Collections.Generic;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.SyncProvider
{
    public class EntityRelationship
    {
        public EntityRelationship(IUnitOfWorkConcern entity, IEnumerable<RelationshipHolder> relationshipHolder)
		{
            Entity = entity;
            RelationshipHolder = relationshipHolder;
        }

        public IUnitOfWorkConcern Entity { get; private set; }

        public IEnumerable<RelationshipHolder> RelationshipHolder { get; private set; }
    }
}
