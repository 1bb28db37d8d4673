/*
 * Describes a composition collection property. The entity type is the property type's only generic
 * argument, and a property with no setter is reported to the error manager.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    public class CompositeCollectionSpec : EntitySyncSpec
    {
        internal CompositeCollectionSpec(Type parentType, CompositionAttribute compositionAttribute, PropertyInfo compositeCollectionProperty,
            ModelConfigurationErrorManager errorManager) : base(errorManager)
        {
            CompositeCollectionProperty = compositeCollectionProperty;
            // Single throws when the property type has zero or several generic arguments, instead
            // of reporting the problem through the error manager.
            EntityType = CompositeCollectionProperty.PropertyType.GetGenericArguments().Single();
            ValidateCompositionPropertySetterPresent();
        }

        public PropertyInfo CompositeCollectionProperty { get; private set; }

        private void ValidateCompositionPropertySetterPresent()
        {
            if (!CompositeCollectionProperty.CanWrite)
            {
                ErrorManager.PropertySetterNotPresent(EntityType, CompositeCollectionProperty);
            }
        }
    }
}
