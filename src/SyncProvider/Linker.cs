using System.Collections.Generic;
using System.Linq;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.MetaModel;

namespace Zalsabex.ObjectLounge.SyncProvider
{
    /// <summary>
    /// Gives a sync provider the relationships of the entities to store, as ids of their targets,
    /// and links loaded entities back together.
    /// </summary>
    public class Linker
    {
        private readonly EntityContext _entityContext;

        internal Linker(EntityContext entityContext)
        {
            _entityContext = entityContext;
        }

        /// <summary>
        /// The specs of the registered entity types.
        /// </summary>
        public IEnumerable<EntitySpec> EntitySpecs
        {
            get { return _entityContext.ModelSpec.EntitySpecs.Values; }
        }

        /// <summary>
        /// One holder per link or collection of the entity, keyed by its target type.
        /// </summary>
        public EntityRelationship GetRelationship(IUnitOfWorkConcern entity)
        {
            var relationshipHolders = entity.NavigationConcern.EntitySyncs
                .Select(it => new RelationshipHolder(it.Key, it.Value.GetTargets().Select(target => target.KeyManagementConcern.EntityID).ToArray()))
                .ToArray();
            return new EntityRelationship(entity, relationshipHolders);
        }

        /// <summary>
        /// Links the loaded entities, one relationship per loaded entity, without marking anything;
        /// those that no composition holds go to their type's collection of the context.
        /// </summary>
        public void Link(IEnumerable<EntityRelationship> relationships)
        {
            var entityRelationships = relationships.ToArray();
            var entitiesByID = entityRelationships.ToDictionary(it => it.Entity.KeyManagementConcern.EntityID, it => it.Entity);
            var composedEntities = new HashSet<IUnitOfWorkConcern>();

            foreach (var entityRelationship in entityRelationships)
            {
                foreach (var relationshipHolder in entityRelationship.RelationshipHolder)
                {
                    var entitySync = entityRelationship.Entity.NavigationConcern.EntitySyncs[relationshipHolder.TargetType];
                    var targets = relationshipHolder.Targets.Select(it => entitiesByID[it]).ToArray();
                    entitySync.Load(targets);
                    if (entitySync.IsComposition)
                        composedEntities.UnionWith(targets);
                }
            }

            foreach (var root in entityRelationships.Select(it => it.Entity).Where(it => !composedEntities.Contains(it)))
            {
                _entityContext.GetRootCollection(root.GetType().BaseType).Load(new[] { root });
            }
        }
    }
}
