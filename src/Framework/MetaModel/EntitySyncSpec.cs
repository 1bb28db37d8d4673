using System;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Base of the specs of properties that link an entity to other entities.
    /// </summary>
    public abstract class EntitySyncSpec
    {
        internal EntitySyncSpec(ModelConfigurationErrorManager errorManager)
        {
            ErrorManager = errorManager;
        }

        /// <summary>
        /// The type of the linked entities.
        /// </summary>
        public Type EntityType { get; protected set; }

        internal ModelConfigurationErrorManager ErrorManager { get; private set; }
    }
}
