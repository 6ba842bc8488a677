using FSLogging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GateManagerManaged
{
    // GateManagerCollection manages Collection of Gate Manager.
    internal class GateManagerCollection
    {
        private readonly List<GateManagerInfo> _gateManagers = new List<GateManagerInfo>();

        public GateManagerCollection()
        {
        }

        /// <summary>
        /// Each call adds a new entry with a count of one; duplicates for the same product are not
        /// checked here.
        /// </summary>
        public bool AddGateManager(GateManager gateManager, GateManagerConfig config)
        {
            if (gateManager == null || config == null)
            {
                Logging.FSLogError(LogGateManager.General, "AddGateManager: Gate Manager or Gate Manager Config is not set.");
                return false;
            }

            lock (_gateManagers)
            {
                _gateManagers.Add(new GateManagerInfo(gateManager, config));
            }

            return true;
        }

        public GateManager QueryGateManager(string product, Version version)
        {
            lock (_gateManagers)
            {
                foreach (GateManagerInfo gateManagerInfo in _gateManagers)
                {
                    // The first match wins, and the returned instance carries one more reference
                    // the caller must release.
                    if (gateManagerInfo.GateManager.IsForProduct(product, version))
                    {
                        gateManagerInfo.IncrementRefCount();
                        return gateManagerInfo.GateManager;
                    }
                }
            }

            return null;
        }

        public bool ReleaseGateManager(GateManager gateManager)
        {
            if (gateManager == null)
            {
                Logging.FSLogError(LogGateManager.General, "ReleaseGateManager: Gate Manager is not set.");
                return false;
            }

            lock (_gateManagers)
            {
                for (int index = 0; index < _gateManagers.Count; index++)
                {
                    GateManagerInfo gateManagerInfo = _gateManagers[index];
                    if (gateManagerInfo.GateManager == gateManager)
                    {
                        // Returns true only when the last reference is dropped and the entry is
                        // removed, telling the caller to destroy it.
                        if (0 <  gateManagerInfo.DecrementRefCount())
                        {
                            // There is another party using the instance.
                            return false;
                        }
                        // Remove from collection.
                        _gateManagers.RemoveAt(index);

                        return true;
                    }
                }
            }
            // Also false for an instance not in the collection, such as one already fully
            // released.
            return false;
        }

        /// <summary>
        /// Empties the collection without touching counts; the caller owns the returned instances.
        /// </summary>
        public List<GateManager> RemoveAll()
        {
            var gateManagers = new List<GateManager>();

            lock (_gateManagers)
            {
                foreach(var gateManagerInfo in _gateManagers)
                {
                    gateManagers.Add(gateManagerInfo.GateManager);
                }
                _gateManagers.Clear();
            }

            return gateManagers;
        }

        public bool IsEmpty()
        {
            lock (_gateManagers)
            {
                return _gateManagers.Count == 0;
            }
        }
    }

    // Class holding GateManager reference count and its instantiation GMMAnagerConfig
    internal class GateManagerInfo
    {
        public GateManagerInfo(GateManager gateManager, GateManagerConfig config)
        {
            GateManager = gateManager;
            Config = config;
        }

        public GateManager GateManager { get; private set; }

        public GateManagerConfig Config { get; private set; }

        // Increment reference when attached by other party
        public int IncrementRefCount()
        {
            lock (this)
            {
                return ++_refCount;
            }
        }

        // Decrement reference when released by instantiated party
        public int DecrementRefCount()
        {
            lock (this)
            {
                return --_refCount;
            }
        }

        /// <summary>
        /// Starts at one for the creating party, so the first release removes the entry unless
        /// others have attached.
        /// </summary>
        private int _refCount = 1;
    }

    /// <summary>
    /// GateManager instance factory.
    /// Singleton class to enable modular development.
    /// </summary>
    public class GateManagerFactory
    {
        private readonly GateManagerCollection _gateManagerCollection = new GateManagerCollection();

        private GateManagerFactory()
        {
        }

        /// <summary>
        /// Created once by the static initializer, so every caller shares one collection.
        /// </summary>
        public static GateManagerFactory Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Create a GateManager instance.
        /// Or return an existing instance if there is one.
        /// When the first instance is created online, the online feature gate states are fetched asynchronously.
        /// </summary>
        /// <param name="gateManagerConfig">configuration of the GateManager to create</param>
        /// <returns>Created or existing GateManager</returns>
        public GateManager CreateInstance(GateManagerConfig gateManagerConfig)
        {
            if (gateManagerConfig == null)
            {
                Logging.FSLogError(LogGateManager.General, "GateManagerConfig is not set.");
                return null;
            }

            LogGateManagerConfig(gateManagerConfig);

            GateManager gateManager = null;
            bool isFirstGateManager = false;

            // Make thread safe.
            lock (_gateManagerCollection)
            {
                // Query if there is GateManager instance already.
                gateManager = QueryInstance(gateManagerConfig.Product, gateManagerConfig.Version);
                if (gateManager != null)
                {
                    Logging.FSLogInformation(LogGateManager.General, "Attached to existing GateManager for the specified product.");
                    return gateManager;
                }

                // CreateInstance new 'GateManager' for the specified product.

                // Check if this GateManager is the first instance.
                isFirstGateManager = _gateManagerCollection.IsEmpty();

                gateManager = new GateManager();
                if (gateManager.Initialize(gateManagerConfig) == false)
                {
                    // The instance is not added on a failed Initialize, so nothing is left to
                    // release.
                    return null;
                }
                if (_gateManagerCollection.AddGateManager(gateManager, gateManagerConfig) == false)
                {
                    // If for some reason fail to add to the collection destroy the gate manager.
                    gateManager.Destroy();
                    return null;
                }

                Logging.FSLogInformation(LogGateManager.General, "New GateManager has been created and initialized.");
            }

            // To avoid blocking the Gate manager from returning, asynchronously get online states.
            if (isFirstGateManager && gateManagerConfig.IsOnline)
            {
                Task.Run(() =>
                {
                    using (GateManagerFeatureGates _ = new GateManagerFeatureGates(isOnline: true))
                    { }
                });
            }
            
            return gateManager;
        }

        /// <summary>
        /// Query existing GateManager instance if there is one.
        /// </summary>
        /// <param name="product">product name</param>
        /// <param name="version">product version</param>
        /// <returns>Existing GateManager instance if there is one. Otherwise null.</returns>
        internal GateManager QueryInstance(string product, Version version)
        {
            lock (_gateManagerCollection)
            {
                return _gateManagerCollection.QueryGateManager(product, version);
            }
        }

        /// <summary>
        /// Release GateManager instance. Destoroy GateManager when no other party is using it.
        /// </summary>
        /// <param name="gateManager">GateManager to be released.</param>
        /// <returns>Return true if release is successful. Otherwise false.</returns>
        public bool ReleaseInstance(GateManager gateManager)
        {
            if (gateManager == null)
            {
                Logging.FSLog(LogGateManager.General, "GateManager is null. Not Releasing instance.");
                return false;
            }

            // Except for destructible instance case, no need to destory.
            if (_gateManagerCollection.ReleaseGateManager(gateManager) == false)
            {
                return true;
            }

            // Destroy runs only after the last reference has been removed from the collection.
            return gateManager.Destroy();
        }

        /// <summary>
        /// Log the GateManagerConfig and its feature gates
        /// </summary>
        private void LogGateManagerConfig(GateManagerConfig gateManagerConfig)
        {
            string message = $"Initialize GateManager - product={gateManagerConfig.Product}, version={gateManagerConfig.Version}, pid={gateManagerConfig.ProcessId}, loacle={gateManagerConfig.Locale}, online={gateManagerConfig.IsOnline}";
            Logging.FSLogInformation(LogGateManager.General, message);

            foreach (var gate in gateManagerConfig.FeatureGates)
            {
                Logging.FSLogInformation(LogGateManager.General, $"FeatureGate - {gate.FeatureId}, {gate.FeatureStyle}");
            }
        }

        private static GateManagerFactory _instance = new GateManagerFactory();
    }
}
