/*
 * Lets a composite drop a child so it can be relocated elsewhere.
 */
namespace Zalsabex.ObjectLounge
{
    public interface IComposite
    {
        void RemoveForRelocate(object child);
    }
}
