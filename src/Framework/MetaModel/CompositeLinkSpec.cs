using System;
using System.Reflection;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Contains specification and validation for a composite link that has to be taken into account when a <see cref="Zalsabex.ObjectLounge.Framework.BaseConcerns.SchemaConcern"/> gets built.
    /// </summary>
    public class CompositeLinkSpec : OneBaseSpec
    {
        internal CompositeLinkSpec(Type parentType, CompositionAttribute compositionAttribute, PropertyInfo wrapperProperty, ModelConfigurationErrorManager errorManager) :
            base(parentType, wrapperProperty, errorManager)
        {
            // EntityType is the declared property type itself.
            EntityType = wrapperProperty.PropertyType;
        }
    }
}
