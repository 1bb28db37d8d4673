using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Marks the property of an entity that receives the application context.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class ApplicationContextAttribute : Attribute
    {
    }
}
