using System;
using System.Reflection;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Spec of the property that refers to the master of an entity; an entity without such a
    /// property gets a spec without property.
    /// </summary>
    public class MasterRefSpec : OneBaseSpec
    {
        internal MasterRefSpec(Type parentType, PropertyInfo masterRefProperty, ModelConfigurationErrorManager errorManager) :
            base(parentType, masterRefProperty, errorManager)
        {
            EntityType = masterRefProperty.PropertyType;
        }

        internal MasterRefSpec(Type parentType, ModelConfigurationErrorManager errorManager) :
            base(parentType, null, errorManager)
        {
        }

        public bool HasMasterRefProperty
        {
            get { return HasWrapperProperty; }
        }
    }
}
