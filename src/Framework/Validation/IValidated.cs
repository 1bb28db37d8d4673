/*
 * Reports an object's broken rules and whether it counts as valid.
 */
using System.Collections.Generic;

namespace Zalsabex.ObjectLounge.Framework.Validation
{
    public interface IValidated
    {
        IEnumerable<BrokenRule> BrokenRules { get; }
        bool IsValid { get; }
    }
}
