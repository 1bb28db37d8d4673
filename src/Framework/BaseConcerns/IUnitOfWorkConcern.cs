/*
 * Exposes an entity's navigation, key management and change tracking concerns as three read-only
 * properties.
 */
namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    public interface IUnitOfWorkConcern
    {
        NavigationConcern NavigationConcern { get; }
        KeyManagementConcern KeyManagementConcern { get; }
        ChangeTrackingConcern ChangeTrackingConcern { get; }
    }
}
