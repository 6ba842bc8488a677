using System;
using System.Collections.Generic;
using System.Globalization;

namespace GateManagerManaged
{
    /// <summary>
    /// GateManagerConfig describes the product a GateManager is created for and its feature gates.
    /// </summary>
    public class GateManagerConfig
    {
        private CultureInfo? _locale;

        /// <summary>
        /// GateManagerConfig
        /// </summary>
        public GateManagerConfig(string product, Version version, bool isOnline, List<FeatureGate> featureGates)
        {
            Product = product;
            Version = version;
            IsOnline = isOnline;
            FeatureGates = featureGates;
        }

        /// <summary>
        /// Product
        /// </summary>
        public string Product { get; private set; }

        /// <summary>
        /// Version
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// IsOnline. Only online the feature flag service is queried and telemetry is sent.
        /// </summary>
        public bool IsOnline { get; private set; }

        /// <summary>
        /// FeatureGates
        /// </summary>
        public List<FeatureGate> FeatureGates { get; private set; }

        /// <summary>
        /// Locale. The current UI culture until set.
        /// </summary>
        public CultureInfo Locale
        {
            get { return _locale ?? CultureInfo.CurrentUICulture; }
            set { _locale = value; }
        }

        /// <summary>
        /// LocalizedStrings
        /// </summary>
        public Dictionary<string, string> LocalizedStrings { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// ProcessId of this process.
        /// </summary>
        public int ProcessId => Environment.ProcessId;

        /// <summary>
        /// DependentProducts. May be null.
        /// </summary>
        public List<string>? DependentProducts { get; set; }
    }
}
