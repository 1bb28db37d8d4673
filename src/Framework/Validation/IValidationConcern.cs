/*
 * Gives access to an object's ValidationConcern through one read-only property.
 */
namespace Zalsabex.ObjectLounge.Framework.Validation
{
    public interface IValidationConcern
    {
        ValidationConcern ValidationConcern { get; }
    }
}
