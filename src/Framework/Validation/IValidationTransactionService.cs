/*
 * Triggers rules for a source, returning broken ones; maps invalid objects to their broken rules;
 * can be reset.
 */
using System.Collections.Generic;

namespace Zalsabex.ObjectLounge.Framework.Validation
{
    public interface IValidationTransactionService
    {
        IDictionary<IValidationConcern, IEnumerable<BrokenRule>> InvalidObjects { get; }
        IEnumerable<BrokenRule> Trigger(IValidationConcern source, IEnumerable<Rule> rules);
        void Reset();
    }
}
