/*
 * Describes one entity collection property of an application context. The constructor takes the
 * entity type from the property type's generic argument and reports to the error manager when
 * there is not exactly one argument or when the type is abstract.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    public class ApplicationContextCollectionSpec
    {
        private readonly ModelConfigurationErrorManager _errorManager;

        internal ApplicationContextCollectionSpec(ModelConfigurationErrorManager errorManager, PropertyInfo collectionProperty)
        {
            _errorManager = errorManager;

            CollectionProperty = collectionProperty;
            BuildEntityType();
        }

        public Type EntityType { get; private set; }

        public PropertyInfo CollectionProperty { get; private set; }

        private void BuildEntityType()
        {
            var types = CollectionProperty.PropertyType.GetGenericArguments();
            if (types.Length != 1)
            {
                _errorManager.CollectionPropertyTypeMismatch(CollectionProperty, types.Length);
                // After a count mismatch EntityType stays null.
                return;
            }

            EntityType = types.Single();
            if (EntityType.IsAbstract)
            {
                _errorManager.ModelTypeIsAbstract(EntityType);
            }
        }
    }
}
