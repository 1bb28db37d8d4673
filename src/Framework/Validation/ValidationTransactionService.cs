using System.Collections.Generic;
using System.Linq;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.Validation
{
    /// <summary>
    /// Runs the rules of the entities and keeps those with broken rules.
    /// </summary>
    public class ValidationTransactionService : IValidationTransactionService
    {
        private readonly Dictionary<IValidationConcern, IEnumerable<BrokenRule>> _invalidObjects = new Dictionary<IValidationConcern, IEnumerable<BrokenRule>>();

        public IDictionary<IValidationConcern, IEnumerable<BrokenRule>> InvalidObjects
        {
            get { return _invalidObjects; }
        }

        /// <summary>
        /// Runs every rule of the source, records the source as invalid or valid, and returns the
        /// rules that failed; a failed rule marked ThrowException then throws.
        /// </summary>
        public IEnumerable<BrokenRule> Trigger(IValidationConcern source, IEnumerable<Rule> rules)
        {
            var failed = rules
                .Select(it => new { Rule = it, Result = it.Validate() })
                .Where(it => it.Result.State == ValidationResultStates.Failure)
                .ToArray();
            var brokenRules = failed.Select(it => new BrokenRule(it.Rule.Key, it.Result.Message)).ToArray();

            lock (_invalidObjects)
            {
                if (brokenRules.Length > 0)
                    _invalidObjects[source] = brokenRules;
                else
                    _invalidObjects.Remove(source);
            }

            var thrown = failed.FirstOrDefault(it => it.Rule.ThrowException);
            if (thrown != null)
                throw Error.ValidationRuleBroken(thrown.Rule.Key, thrown.Result.Message);

            return brokenRules;
        }

        public void Reset()
        {
            lock (_invalidObjects)
            {
                _invalidObjects.Clear();
            }
        }
    }
}
