/*
 * Creates a proxy instance for a given runtime type.
 */
using Zalsabex.ObjectLounge.Framework.Proxy;

namespace Zalsabex.ObjectLounge.SyncProvider
{
    public interface IInstanceFactory
    {
        IProxy CreateInstance(System.Type type);
    }
}
