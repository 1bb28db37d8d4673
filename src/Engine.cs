using Zalsabex.ObjectLounge.SyncProvider;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// The entity context of an application context of type T.
    /// </summary>
    public class Engine<T> : EntityContext where T : class
    {
        public Engine(ISyncProvider syncProvider, T applicationContext)
            : base(syncProvider, applicationContext)
        {
            ApplicationContext = applicationContext;
        }

        public T ApplicationContext { get; private set; }
    }
}
