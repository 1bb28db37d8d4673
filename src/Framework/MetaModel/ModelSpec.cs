using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// The model read from an application context type: its collections and one spec per registered
    /// entity type.
    /// </summary>
    public class ModelSpec
    {
        /// <summary>
        /// Reads the whole model, then throws one ModelConfigurationException naming every fault
        /// found.
        /// </summary>
        internal ModelSpec(Type contextType)
        {
            var errorManager = new ModelConfigurationErrorManager();

            ApplicationContextSpec = new ApplicationContextSpec(errorManager, contextType);
            EntitySpecs = ApplicationContextSpec.RegisteredTypes
                .Where(it => it != null)
                .Distinct()
                .ToDictionary(it => it, it => new EntitySpec(it, errorManager, contextType));

            errorManager.ThrowIfFaulted();
        }

        public ApplicationContextSpec ApplicationContextSpec { get; private set; }

        /// <summary>
        /// The spec of each registered entity type, keyed by that type.
        /// </summary>
        public IDictionary<Type, EntitySpec> EntitySpecs { get; private set; }
    }
}
