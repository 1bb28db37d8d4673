/*
 * Outcome of validation; Success, listed first, is the default value.
 */
namespace Zalsabex.ObjectLounge.Framework.Validation
{
    public enum ValidationResultStates
    {
        Success,
        Failure,
        Undefined
    }
}
