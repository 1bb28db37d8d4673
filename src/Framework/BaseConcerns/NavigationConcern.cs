using System.Collections.Generic;
using System;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    public class NavigationConcern : ConcernBase<IUnitOfWorkConcern>
    {
        //The method we can use to set the value, used when adding an entity to a composite.
        //We need the concern here beccause during proxy creation the entity does not have it's entitysync set, so we can't access it through the entity.
        private Action<IUnitOfWorkConcern> _setMasterRefValueMethod;
        private Func<IUnitOfWorkConcern> _getMasterRefValueMethod;

        internal NavigationConcern()
        {
            EntitySyncs = new Dictionary<Type, EntitySync>();
            Compositions = new Dictionary<Type, IComposite>();
            OneBases = new Dictionary<Type, OneBase>();
        }

        internal Dictionary<Type, EntitySync> EntitySyncs { get; private set; }

        internal void AddEntitySync(Type t, EntitySync entitySync)
        {
            // Add throws on a duplicate type, so each entity type can be registered only once.
            EntitySyncs.Add(t, entitySync);
            // One sync object may be both a composite and a OneBase, so it is indexed in both
            // maps.
            if (entitySync is IComposite)
            {
                Compositions.Add(t, entitySync as IComposite);
            }
            if (entitySync is OneBase)
            {
                // The indexer assignment replaces an existing entry instead of throwing.
                OneBases[t] = entitySync as OneBase;
            }
        }

        internal Dictionary<Type, IComposite> Compositions { get; private set; }

        internal IComposite GetCompositionForEntity(IUnitOfWorkConcern entity)
        {
            // Entities are looked up by their base type, so this expects a generated subclass of
            // the registered type; an unregistered type throws KeyNotFoundException.
            return Compositions[entity.GetType().BaseType];
        }

        internal Dictionary<Type, OneBase> OneBases { get; private set; }

        internal OneBase GetOneBaseForEntityType(IUnitOfWorkConcern entity)
        {
            // Uses the same base-type lookup as the composition map.
            return OneBases[entity.GetType().BaseType];
        }

        internal Func<IUnitOfWorkConcern> GetMasterRefValueMethod
        {
            // An entity type without master reference has no master.
            get { return _getMasterRefValueMethod ?? (() => null); }
            set { _getMasterRefValueMethod = value; }
        }

        internal Action<IUnitOfWorkConcern> SetMasterRefValueMethod
        {
            // Falls back to a no-op delegate, so callers never need to check for null before
            // invoking.
            get { return _setMasterRefValueMethod ?? (concern => { }); }
            set { _setMasterRefValueMethod = value; }
        }
    }
}
