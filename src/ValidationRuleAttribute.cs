using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Marks a method of an entity class as a validation method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class ValidationRuleAttribute : Attribute
    {
        /// <summary>
        /// True if calling the method should throw an exception when the entity is not valid.
        /// </summary>
        public bool ThrowException { get; set; }
    }
}
