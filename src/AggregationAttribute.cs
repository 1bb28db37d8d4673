using Zalsabex.ObjectLounge.Framework.MetaModel;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Marks a property whose type is <see cref="IAggregateLink&lt;T&gt;"/>, <see cref="ICompositeCollection&lt;T&gt;"/> or <see cref="ICompositeLink&lt;T&gt;"/> as an <see cref="EntitySync"/> property.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class AggregationAttribute : EntitySyncAttribute
    {
    }
}
