/*
 * Builds the collection specs for a context type. Each instance property, public or not, that
 * carries EntityCollectionAttribute (looked up with inheritance) becomes an
 * ApplicationContextCollectionSpec. Any entity type that backs more than one such property is
 * reported to the error manager once. RegisteredTypes then yields the entity type of each
 * collection spec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    public class ApplicationContextSpec
    {
        private readonly ModelConfigurationErrorManager _errorManager;

        internal ApplicationContextSpec(ModelConfigurationErrorManager errorManager, Type contextType )
        {
            _errorManager = errorManager;
            ContextType = contextType;
            BuildApplicationContextCollectionSpecs();
        }

        public Type ContextType { get; private set; }

        public IEnumerable<ApplicationContextCollectionSpec> ApplicationContextCollectionSpecs { get; private set; }

        public IEnumerable<Type> RegisteredTypes
        {
            get
            {
                // Yields one type per collection spec, so a type registered twice appears twice,
                // and a spec with a wrong generic argument count yields null.
                return ApplicationContextCollectionSpecs.Select(it => it.EntityType);
            }
        }

        private void BuildApplicationContextCollectionSpecs()
        {
            var contextCollectionProperties = GetContextCollectionProperties();
            // ToArray builds each spec, and so reports its errors, only once; a lazy query would
            // rebuild the specs on every enumeration.
            ApplicationContextCollectionSpecs = contextCollectionProperties.Select(it => new ApplicationContextCollectionSpec(_errorManager, it)).ToArray();

            // Example: two properties that both hold collections of the same entity type form one
            // group of two, which gives one redundancy report for that type.
            var entitiesRegisteredMoreThenOnce =
                ApplicationContextCollectionSpecs.GroupBy(it => it.EntityType).Where(it => it.Count() > 1);

            foreach (var item in entitiesRegisteredMoreThenOnce)
            {
                _errorManager.ModelTypeRegisteredRedundant(item.Key);
            }
        }

        private IEnumerable<PropertyInfo> GetContextCollectionProperties()
        {
            return from it in ContextType.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                   let attribute = it.GetCustomAttributes(typeof (EntityCollectionAttribute), true).FirstOrDefault()
                   where attribute != null
                   select it;
        }
    }
}
