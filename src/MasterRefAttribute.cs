using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Marks the property that refers to the master owning the entity through a composition.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class MasterRefAttribute : EntitySyncAttribute
    {
    }
}
