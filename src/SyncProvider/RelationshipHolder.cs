/*
 * Lists the Guid ids of related targets together with their target type; both values are set once
 * at construction.
 */
using System;
using System.Collections.Generic;

namespace Zalsabex.ObjectLounge.SyncProvider
{
    public class RelationshipHolder
    {
        public RelationshipHolder(Type targetType, IEnumerable<Guid> targets)
        {
            TargetType = targetType;
            Targets = targets;
        }

        public Type TargetType { get; private set; }

        public IEnumerable<Guid> Targets { get; private set; }
    }
}
