using System;
using System.Reflection;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Spec of a method marked as validation rule of an entity.
    /// </summary>
    public class ValidationMethodSpec
    {
        internal ValidationMethodSpec(Type classType, ValidationRuleAttribute validationRuleAttribute, MethodInfo validationMethod, ModelConfigurationErrorManager errorManager)
        {
            ValidationMethod = validationMethod;
        }

        public MethodInfo ValidationMethod { get; private set; }
    }
}
