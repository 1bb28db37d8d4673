/*
 * Entities expose EndInitialize to signal their initialization is complete.
 */
namespace Zalsabex.ObjectLounge
{
    public interface IEntity
    {
        void EndInitialize();
    }
}
