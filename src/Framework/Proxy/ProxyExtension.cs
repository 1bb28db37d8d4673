using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.Proxy
{
    internal static class ProxyExtension
    {
        /// <summary>
        /// Returns the object as proxy; an object that is no proxy throws, and so does null unless
        /// allowNull is set.
        /// </summary>
        public static IProxy AssertIsProxy(this object entity, bool allowNull)
        {
            if (entity == null && allowNull)
                return null;

            var proxy = entity as IProxy;
            if (proxy == null)
                throw Error.ProxyExpected(entity);

            return proxy;
        }
    }
}
