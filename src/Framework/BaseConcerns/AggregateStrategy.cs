/*
 * Enforces the aggregate-link rule: if the master will be stored, a child may only be added when
 * it will be stored too. State changes and removals need no checks.
 */
namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    internal class AggregateStrategy : IMarkStrategy
    {
        private IUnitOfWorkConcern _master;

        public AggregateStrategy(IUnitOfWorkConcern master)
        {
            _master = master;
        }

        public void StateChange(IUnitOfWorkConcern child, bool willBeInDB)
        {
        }

        public void Add(IUnitOfWorkConcern child, bool willBeInDB)
        {
            //can not add, child not in db
            if (willBeInDB && !child.ChangeTrackingConcern.WillBeInDB)
                throw Error.AggregationSlaveNotInDB(_master, child);
        }
        
        public void Remove(IUnitOfWorkConcern child, bool willBeInDB)
        {
            // nothing to do here
        }
    }
}
