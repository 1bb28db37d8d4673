using System;
using System.Reflection;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Spec of a property that links an entity to at most one other entity.
    /// </summary>
    public abstract class OneBaseSpec : EntitySyncSpec
    {
        internal OneBaseSpec(Type parentType, PropertyInfo wrapperProperty, ModelConfigurationErrorManager errorManager)
            : base(errorManager)
        {
            WrapperProperty = wrapperProperty;
        }

        /// <summary>
        /// The entity property that the proxy overrides to reach the link.
        /// </summary>
        public PropertyInfo WrapperProperty { get; private set; }

        public bool HasWrapperProperty
        {
            get { return WrapperProperty != null; }
        }
    }
}
