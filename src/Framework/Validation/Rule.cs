using System;
using System.Linq;

namespace Zalsabex.ObjectLounge.Framework.Validation
{
    /// <summary>
    /// One validation method of one entity, under its key.
    /// </summary>
    public class Rule
    {
        private readonly Func<ValidationResult> _validationMethod;

        public Rule(string key, Func<ValidationResult> validationMethod)
        {
            Key = key;
            _validationMethod = validationMethod;
            // The method's own ValidationRuleAttribute says whether a failure throws.
            ThrowException = validationMethod.Method.GetCustomAttributes(typeof(ValidationRuleAttribute), true)
                .Cast<ValidationRuleAttribute>().Any(it => it.ThrowException);
        }

        public string Key { get; private set; }

        public bool ThrowException { get; private set; }

        public ValidationResult Validate()
        {
            return _validationMethod();
        }
    }
}
