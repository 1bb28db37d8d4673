using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// This attribute is used to specify that the field following it
    /// holds a data field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class DataFieldAttribute : Attribute
    {
        /// <summary>
        /// Marker with no data, allowed once per field.
        /// </summary>
        public DataFieldAttribute() : base() { }
    }
}
