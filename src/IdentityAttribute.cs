/*
 * Marks a class with the name of its identity field; the name can be read only inside this
 * assembly.
 */
using System;

namespace Zalsabex.ObjectLounge
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class IdentityAttribute : Attribute
    {
        public IdentityAttribute(string fieldName) : base()
        {
            FieldName = fieldName;
        }
        internal string FieldName { get; private set; }
    }

}
