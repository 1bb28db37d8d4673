/*
 * Collects the model faults found while a model is read and turns them into one exception. Each
 * reporting method formats one sentence from the types and properties it is given and appends it
 * through Report, so reading goes on after a fault. When reading is finished, ThrowIfFaulted
 * throws once with every collected message, in the order they were reported. If nothing was
 * reported, it does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Collects every fault that the specs find while a model is read, so that one exception can
    /// name them all.
    /// </summary>
    internal class ModelConfigurationErrorManager
    {
        /// <summary>
        /// Only Report adds to this list and nothing removes from it, so duplicate reports stay in
        /// it. A second ThrowIfFaulted call throws again with the same faults.
        /// </summary>
        private readonly List<string> _faults = new List<string>();

        /// <summary>
        /// Throws one ModelConfigurationException naming every fault reported so far, if any.
        /// </summary>
        public void ThrowIfFaulted()
        {
            // With zero faults the call returns without effect, so a valid model passes through.
            if (_faults.Count > 0)
            {
                // The exception gets the whole list, so one throw names every fault rather than
                // only the latest.
                throw Error.ModelConfigurationInvalid(_faults);
            }
        }

        public void CollectionPropertyTypeMismatch(PropertyInfo collectionProperty, int genericArgumentCount)
        {
            // The count only goes into the text: a collection with two type arguments reads "but
            // it has 2."
            Report("The entity collection '" + collectionProperty.Name + "' of '" + collectionProperty.DeclaringType.Name + "' must have exactly one generic type argument, but it has " + genericArgumentCount + ".");
        }

        public void ModelTypeIsAbstract(Type type)
        {
            Report("The entity type '" + type.Name + "' is abstract.");
        }

        public void ModelTypeRegisteredRedundant(Type type)
        {
            Report("The entity type '" + type.Name + "' is registered by more than one entity collection.");
        }

        public void PropertySetterNotPresent(Type type, PropertyInfo property)
        {
            Report("The composition property '" + property.Name + "' of '" + property.DeclaringType.Name + "' holding '" + type.Name + "' has no setter.");
        }

        public void ModelTypeHasNoDefaultCtor(Type type)
        {
            Report("The entity type '" + type.Name + "' has no public parameterless constructor.");
        }

        public void ModelTypeIsSealed(Type type)
        {
            Report("The entity type '" + type.Name + "' is sealed.");
        }

        public void ModelTypeIsNotPublic(Type type)
        {
            Report("The entity type '" + type.Name + "' is not public.");
        }

        public void MoreThanOneEquivalentEntitySyncInOneEntity(Type type, Type targetType)
        {
            Report("The entity type '" + type.Name + "' has more than one link or composition to '" + targetType.Name + "'.");
        }

        public void PropertyIsNotVirtualOrProtected(PropertyInfo property, Type type, bool getter)
        {
            // The flag only picks the word: true gives "The getter of the property", false gives
            // "The setter of the property". The owner named here is the given type, not the
            // declaring type of the property.
            Report("The " + (getter ? "getter" : "setter") + " of the property '" + property.Name + "' of '" + type.Name + "' is not virtual.");
        }

        public void EntitySyncPropertyHasNoGetMethod(Type type, PropertyInfo property)
        {
            Report("The link property '" + property.Name + "' of '" + type.Name + "' has no getter.");
        }

        public void MoreThanOneMasterRef(Type type)
        {
            // The attribute name comes from typeof, so renaming that class changes this text with
            // it.
            Report("The entity type '" + type.Name + "' has more than one property marked with " + typeof(MasterRefAttribute).Name + ".");
        }

        public void AggregationRedundant(Type type, Type targetType)
        {
            Report("The entity type '" + type.Name + "' has more than one aggregation to '" + targetType.Name + "'.");
        }

        public void MoreThanOneApplicationContextProperty(Type type)
        {
            Report("The entity type '" + type.Name + "' has more than one property marked with " + typeof(ApplicationContextAttribute).Name + ".");
        }

        public void ApplicationContextTypeMismatch(Type type, Type expectedType, Type actualType)
        {
            Report("The application context property of '" + type.Name + "' is of type '" + actualType.Name + "', but the application context is of type '" + expectedType.Name + "'.");
        }

        public void EntityIDUndefined(Type type)
        {
            Report("The entity type '" + type.Name + "' has no " + typeof(IdentityAttribute).Name + ".");
        }

        public void EntityIDFieldNotFound(Type type, string fieldName)
        {
            Report("The identity field '" + fieldName + "' named by '" + type.Name + "' is not a field of that type.");
        }

        /// <summary>
        /// This is the one place a fault is stored. It records the fault and returns, so the spec
        /// that found it keeps reading the model.
        /// </summary>
        private void Report(string fault)
        {
            _faults.Add(fault);
        }
    }
}
