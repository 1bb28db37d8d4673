using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Marks a list property of the application context; each one registers its element type as an
    /// entity type and receives that type's root collection when the engine starts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class EntityCollectionAttribute : Attribute
    {
    }
}
