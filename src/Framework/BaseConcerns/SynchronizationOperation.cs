/*
 * Sync operations for an entity; Unknown, listed first, is the enum's default value.
 */
namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    public enum SynchronizationOperation
    {
        Unknown,
        Nothing,
        Inserted,
        Updated,
        Deleted
    }
}
