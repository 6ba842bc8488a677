using System;
using System.Collections.Generic;
using FSLogging;

namespace GateManagerManaged
{
    /// <summary>
    /// FeatureFlagServiceFactory
    /// </summary>
    internal class FeatureFlagServiceFactory
    {
        private static FeatureFlagServiceFactory _instance = new FeatureFlagServiceFactory();

        /// <summary>
        /// Instance
        /// </summary>
        public static FeatureFlagServiceFactory Instance => _instance;

        /// <summary>
        /// Empty, private constructor. This is a singleton class.
        /// </summary>
        private FeatureFlagServiceFactory() { }

        /// <summary>
        /// Keyed by product, then version; null whenever no override exists so lookups can return
        /// quickly.
        /// </summary>
        private Dictionary<string, Dictionary<Version, IFeatureFlagService>>? _overrides;

        /// <summary>
        /// Override adds or removes an override for a specific product and version combination. Nulls can be passed to 
        /// featureFlagService to remove overrides.
        /// </summary>
        public void Override(string product, Version version, IFeatureFlagService? featureFlagService)
        {
            // Check
            if (string.IsNullOrEmpty(product))
            {
                // Invalid arguments are logged and ignored; nothing is thrown.
                Logging.FSLogError(LogGateManager.General, "Override: Product name is not set.");
                return;
            }

            // Check
            if (version == null)
            {
                Logging.FSLogError(LogGateManager.General, "Override: Version is not set.");
                return;
            }

            // We are set, so add or replace dependent on current value
            if (featureFlagService != null)
            {
                // Make sure
                if (_overrides == null)
                {
                    _overrides = new Dictionary<string, Dictionary<Version, IFeatureFlagService>>();
                }

                // Make sure
                if (!_overrides.ContainsKey(product))
                {
                    _overrides.Add(product, new Dictionary<Version, IFeatureFlagService>());
                }

                // Make sure
                if (!_overrides[product].ContainsKey(version))
                {
                    // Adding first and then assigning both cover the new-key and replace cases;
                    // the assignment alone would do either.
                    _overrides[product].Add(version, featureFlagService);
                }

                // Set
                _overrides[product][version] = featureFlagService;

                return;
            }

            // We are null, so remove
            if (_overrides == null)
            {
                // Removing an override that was never set is logged and otherwise has no effect.
                Logging.FSLogError(LogGateManager.General, "Override: Overrides dictionary is not set.");
                return;
            }

            // We are null, so remove
            if (!_overrides.ContainsKey(product))
            {
                Logging.FSLogError(LogGateManager.General, "Override: Overrides does not contain product name.");
                return;
            }

            // We are null, so remove
            if (!_overrides[product].ContainsKey(version))
            {
                Logging.FSLogError(LogGateManager.General, "Override: Product does not contain version.");
                return;
            }

            // Set
            _overrides[product].Remove(version);
            // Empty inner and outer dictionaries are pruned so _overrides returns to null once the
            // last override is removed.
            if (_overrides[product].Count <= 0)
            {
                _overrides.Remove(product);
            }

            // Set
            if (_overrides.Count <= 0)
            {
                _overrides = null;
            }
        }

        /// <summary>
        /// CreateFeatureFlagServiceInstance
        /// </summary>
        public IFeatureFlagService CreateFeatureFlagServiceInstance(string product, Version version)
        {
            // Check
            if (_overrides == null)
            {
                // Without a matching override, each call returns a new LaunchDarklyCommunicator;
                // instances are not shared.
                return new LaunchDarklyCommunicator();
            }

            // Check
            if (!_overrides.ContainsKey(product))
            {
                return new LaunchDarklyCommunicator();
            }

            // Check
            if (!_overrides[product].ContainsKey(version))
            {
                // The version must match exactly by Version equality, so 1.0 and 1.0.0 are
                // different keys.
                return new LaunchDarklyCommunicator();
            }

            // Override
            return _overrides[product][version];
        }
    }
}
