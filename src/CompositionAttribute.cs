using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// This attribute is used to specify that the property following it
    /// holds a composition. For a property "Foo<TTarget> Bar" on class Baz.
    /// The property 'Bar' will be the composition property in the composition
    /// Baz.Bar. The composition target being the Foo<TTarget> entity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class CompositionAttribute : EntitySyncAttribute
    {
        /// <summary>
        /// Marker with no data, allowed once per property.
        /// </summary>
        public CompositionAttribute()
            : base() { }
    }
}
