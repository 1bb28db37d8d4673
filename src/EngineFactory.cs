/*
 * Creates an Engine for an application context, either around a supplied sync provider or around
 * one built from a database path.
 */
using Zalsabex.ObjectLounge.SyncProvider;
using Zalsabex.ObjectLounge.SyncProvider.SqlCE;

namespace Zalsabex.ObjectLounge
{
    public static class EngineFactory
    {
        public static Engine<T> CreateEngine<T>(ISyncProvider syncProvider, T applicationContext)
            where T : class
        {
            return new Engine<T>(syncProvider, applicationContext);
        }

        public static Engine<T> CreateEngine<T>(
            string databasePath, T applicationContext)
            where T : class
        {
            var syncProvider = new SqlCESyncProvider(databasePath);

            // Funnels into the provider overload, keeping engine construction in one place.
            return CreateEngine(syncProvider, applicationContext);
        }
    }
}
