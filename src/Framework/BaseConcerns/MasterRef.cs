/*
 * Back-reference from an entity to its master, stored as a single-entity link that uses the same
 * AggregateStrategy as aggregate links rather than the composite strategy.
 */
namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    internal class MasterRef<T> : OneBase<T> where T : class
    {
        public MasterRef(IUnitOfWorkConcern master) : base(master) { }
        protected override void SetStrategy()
        {
            _strategy = new AggregateStrategy(_master);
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
    }
}
