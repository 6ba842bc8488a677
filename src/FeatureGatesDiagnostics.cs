using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FSLogging;

namespace GateManagerManaged
{
    /// <summary>
    /// FeatureGatesDiagnostics is a singleton class that dumps the enabled feature gates of a product beside its settings file.
    /// Its a thread-safe class.
    /// </summary>
    internal class FeatureGatesDiagnostics
    {
        /// <summary>
        /// The instance doubles as the lock object for file writes below.
        /// </summary>
        private static FeatureGatesDiagnostics _instance = new FeatureGatesDiagnostics();

        /// <summary>
        /// Instance
        /// </summary>
        public static FeatureGatesDiagnostics Instance => _instance;

        /// <summary>
        /// Empty, private constructor. This is a singleton class.
        /// </summary>
        private FeatureGatesDiagnostics() { }

        /// <summary>
        /// Dump writes the product, version, online flag and the given feature gates to &lt;product&gt;.Diagnostics.json.
        /// </summary>
        public void Dump(string product, Version version, bool? isOnline, Dictionary<string, bool> featureGates)
        {
            // Not null
            var featureGateSettingsFilePath = FeatureGateSettingsFactory.GetSettingsFilePath(product, version);
            var directory = Path.GetDirectoryName(featureGateSettingsFilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                Logging.FSLogError(LogGateManager.General, "Feature gates diagnostics path is not set.");
                return;
            }

            // Try saving the file
            try
            {
                // Make sure the directory exists
                Directory.CreateDirectory(directory);

                var diagnostics = new { Product = product, Version = version.ToString(), IsOnline = isOnline, FeatureGates = featureGates };
                var jsonText = JsonSerializer.Serialize(diagnostics, new JsonSerializerOptions() { WriteIndented = true });
                lock (_instance)
                {
                    File.WriteAllText(Path.Combine(directory, $"{product}.Diagnostics.json"), jsonText);
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(LogGateManager.General, e);
            }
        }
    }
}
