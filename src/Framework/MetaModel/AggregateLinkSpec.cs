using System;
using System.Reflection;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Spec of a property marked as aggregation: a link to an entity that the master does not own.
    /// </summary>
    public class AggregateLinkSpec : OneBaseSpec
    {
        internal AggregateLinkSpec(Type parentType, AggregationAttribute aggregationAttribute, PropertyInfo wrapperProperty, ModelConfigurationErrorManager errorManager) :
            base(parentType, wrapperProperty, errorManager)
        {
            // EntityType is the declared property type itself.
            EntityType = wrapperProperty.PropertyType;
        }
    }
}
