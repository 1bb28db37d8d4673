/*
 * Implements owning links, where the master decides whether a child is stored. CompositeStrategy
 * keeps each child's change-tracking mark in line with whether its master will be in the database.
 * Before attaching a child it detaches it from any previous master. It refuses removal while the
 * child, or any entity in its compositions, is still held by an aggregate link elsewhere.
 * CompositeLink<T> plugs this strategy into OneBase, whose SetValue calls Remove on the old child
 * and then Add on the new one. RemoveForRelocate clears the link through that same path, so
 * another master can take the child.
 */
using System.Linq;
using System;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    class CompositeStrategy : IMarkStrategy
    {
        private readonly IUnitOfWorkConcern _master;
        private readonly EntityContext _entityContext;
        private readonly Type _childType;

        public CompositeStrategy(IUnitOfWorkConcern master, EntityContext entityContext, Type childType)
        {
            _master = master;
            _entityContext = entityContext;
            _childType = childType;
        }

        /// <summary>
        /// Brings the child in line with the given flag: it is marked for insert when it should be
        /// stored but is not, and marked for delete when it is stored but should not be. A child
        /// that already matches is left alone.
        /// </summary>
        public void StateChange(IUnitOfWorkConcern child, bool willBeInDB)
        {
            if (willBeInDB)
            {
                if (!child.ChangeTrackingConcern.WillBeInDB)
                    child.ChangeTrackingConcern.MarkForInsert();
            }
            else
            {
                if (child.ChangeTrackingConcern.WillBeInDB)
                    child.ChangeTrackingConcern.MarkForDelete();
            }
        }

        public void Add(IUnitOfWorkConcern child, bool willBeInDB)
        {
            // When there is a master, a child that still has a master is first detached through
            // the composition that master returns for it, and only then is its back-reference
            // pointed at this master.
            if (_master != null)
            {
                var currentMaster = child.NavigationConcern.GetMasterRefValueMethod();
                if (currentMaster != null)
                {
                    var currentComposition = currentMaster.NavigationConcern.GetCompositionForEntity(child);
                    currentComposition.RemoveForRelocate(child);
                }
                child.NavigationConcern.SetMasterRefValueMethod(_master);
            }
            
            //We need to flag the master as being dirty.
            if (willBeInDB && _master != null)
                _master.ChangeTrackingConcern.MarkForUpdate();

            // Same alignment as StateChange: adding a child under a master that will not be stored
            // marks the child for delete only if it would currently be stored.
            if (willBeInDB)
            {
                if (!child.ChangeTrackingConcern.WillBeInDB)
                    child.ChangeTrackingConcern.MarkForInsert();
            }
            else
            {
                if (child.ChangeTrackingConcern.WillBeInDB)
                    child.ChangeTrackingConcern.MarkForDelete();
            }
        }

        public void Remove(IUnitOfWorkConcern child, bool willBeInDB)
        {
            // The aggregation check runs before anything is changed, so a StateException leaves
            // the master's mark, the child's mark and its back-reference as they were.
            AssertChildNotInAggregation(child);

            //We need to flag the master as being dirty.
            if (willBeInDB && _master != null)
                _master.ChangeTrackingConcern.MarkForUpdate();

            // Under a master that will not be stored the child keeps its current mark; only
            // removal under a stored master marks a stored child for delete.
            if (willBeInDB)
            {
                if (child.ChangeTrackingConcern.WillBeInDB)
                    child.ChangeTrackingConcern.MarkForDelete();
            }

            // The back-reference is cleared in every case, even when no delete mark was set.
            child.NavigationConcern.SetMasterRefValueMethod(null);
        }

        /// <summary>
        /// Scans each entity type whose spec has an aggregate link to the child's type, and each
        /// instance of those types, throwing StateException if that instance's link holds the
        /// child. It then repeats the scan for every target of the child's compositions, so a whole
        /// owned subtree is checked.
        /// </summary>
        private void AssertChildNotInAggregation(IUnitOfWorkConcern child)
        {
            // The child's runtime type derives from the modeled type, so its base type is what the
            // specs' aggregate links name.
            var childType = child.GetType().BaseType;

            foreach (var parentAggregateType in (from it in _entityContext.ModelSpec.EntitySpecs where it.Value.AggregateLinks.Any(it2 => it2.EntityType == childType) select it.Key))
            {
                foreach (var aggregatingEntity in _entityContext.GetEntityCollection(parentAggregateType))
                {
                    OneBase aggregateLink = aggregatingEntity.NavigationConcern.GetOneBaseForEntityType(child);
                    if (aggregateLink.HasValue(child))
                        throw new StateException("Cannot remove child because it is used in an aggregation.");
                }
            }

            // Recurse compositions
            foreach (var composition in child.NavigationConcern.Compositions)
            {
                foreach (var childChild in ((EntitySync)composition.Value).GetTargets())
                {
                    AssertChildNotInAggregation(childChild);
                }
            }
        }
    }

    /// <summary>
    /// A single-entity owning link whose strategy is built with the master, the entity context and
    /// T.
    /// </summary>
    internal class CompositeLink<T> : OneBase<T>, IComposite where T : class
    {
        public CompositeLink(IUnitOfWorkConcern master) : base(master) { }
        protected override void SetStrategy()
        {
            _strategy = new CompositeStrategy(_master, _entityContext, typeof(T));
        }

        public T Value
        {
            get
            {
                return GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Clears the link so the child can be moved to another master.
        /// </summary>
        void IComposite.RemoveForRelocate(object child)
        {
            // Clearing goes through SetValue, so it runs the strategy's Remove on the child,
            // including the aggregation check and the delete mark when the master will be stored.
            SetValue((T)null);
        }
    }
}
