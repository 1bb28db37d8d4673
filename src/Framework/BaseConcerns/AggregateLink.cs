/*
 * A single-entity link whose writes run through an AggregateStrategy built with the owning master,
 * while Value reads and writes the typed target through OneBase.
 */
using System.Runtime.CompilerServices;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    internal class AggregateLink<T> : OneBase<T> where T : class
    {
        public AggregateLink(IUnitOfWorkConcern master) : base(master) { }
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
