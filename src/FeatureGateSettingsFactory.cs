using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FSLogging;

namespace GateManagerManaged
{
    /// <summary>
    /// FeatureGateSettingsFactory is a singleton class that manages file transactions for the per product and version.
    /// Its a thread-safe class. Always be concurrent when using this class.
    /// </summary>
    internal class FeatureGateSettingsFactory
    {
        /// <summary>
        /// The instance doubles as the lock object for file reads and writes below.
        /// </summary>
        private static FeatureGateSettingsFactory _instance = new FeatureGateSettingsFactory();

        /// <summary>
        /// Instance
        /// </summary>
        public static FeatureGateSettingsFactory Instance => _instance;

        /// <summary>
        /// Empty, private constructor. This is a singleton class.
        /// </summary>
        private FeatureGateSettingsFactory() { }

        /// <summary>
        /// Override. The main purpose of the override property is to test the settings in unit tests and enable
        /// the user to temporarily change the state of features gates into what might exist in a future release of an application.
        /// </summary>
        public FeatureGateSettings? Override { get; set; }

        /// <summary>
        /// Load
        /// </summary>
        public FeatureGateSettings Load(string product, Version version)
        {
            // Override, this is for unit tests, it should not be possible for users to use this with our public API.
            if (Override != null)
            {
                // While Override is set, the file is never read and every caller gets the same
                // object, so changes to it are shared.
                return Override;
            }

            // Not null
            var featureGateSettingsFilePath = GetSettingsFilePath(product, version);
            if (string.IsNullOrWhiteSpace(featureGateSettingsFilePath))
            {
                Logging.FSLogError(LogGateManager.General, "Feature gate settings path is not set.");
                // A missing path, missing file, unreadable JSON or a JSON null all end in empty
                // settings, never an exception.
                return new FeatureGateSettings();
            }

            // Check to see if file exists, if not return blank.
            if (!File.Exists(featureGateSettingsFilePath))
            {
                Logging.FSLog(LogGateManager.General, "Feature gate settings file does not exist.");
                return new FeatureGateSettings();
            }

            // Try parsing the file
            try
            {
                // Load the file using System.Text.Json
                string jsonText = string.Empty;
                // Only the read is locked; path checks and parsing run outside it.
                lock (_instance)
                {
                    jsonText = File.ReadAllText(featureGateSettingsFilePath);
                }

                // A literal JSON null deserializes to null and falls through to empty settings.
                var featureGateSettings = JsonSerializer.Deserialize<FeatureGateSettings>(jsonText);
                if (featureGateSettings != null)
                {
                    return featureGateSettings;
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(LogGateManager.General, e);
            }

            return new FeatureGateSettings();
        }

        /// <summary>
        /// Save
        /// </summary>
        public void Save(string product, Version version, FeatureGateSettings featureGateSettings)
        {
            // Override, this is for unit tests, it should not be possible for users to use this with our public API.
            if (Override != null)
            {
                // Saving is skipped while Override is set so test settings never reach the user's
                // file.
                Logging.FSLogError(LogGateManager.General, "Override is set so we should not save.");
                return;
            }

            // Not null
            var featureGateSettingsFilePath = GetSettingsFilePath(product, version);
            if (string.IsNullOrWhiteSpace(featureGateSettingsFilePath))
            {
                Logging.FSLogError(LogGateManager.General, "Feature gate settings file path is not set.");
                return;
            }

            // Try saving the file
            try
            {
                // Get the directory containing the settings file
                var directory = Path.GetDirectoryName(featureGateSettingsFilePath);
                if (directory == null)
                {
                    Logging.FSLogError(LogGateManager.General, "Feature gate settings path was not found.");
                    return;
                }

                // Make sure the directory exists
                if (!Directory.Exists(directory))
                {
                    // Needed the first time a major version is saved, since each major version has
                    // its own folder.
                    Directory.CreateDirectory(directory);
                }

                // Save the current settings file using System.Text.Json
                var jsonSerializerOptions = new JsonSerializerOptions()
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                // Null states are omitted, so an unset UserEnabled, ServiceEnabled or IsEnabled
                // does not appear in the file and loads back as null.
                var jsonText = JsonSerializer.Serialize(featureGateSettings, jsonSerializerOptions);
                lock (_instance)
                {
                    // The lock keeps a write from interleaving with a concurrent Load's read of
                    // the same file.
                    File.WriteAllText(featureGateSettingsFilePath, jsonText);
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(LogGateManager.General, e);
            }
        }

        /// <summary>
        /// GateManagerDirectory
        /// </summary>
        internal static string GateManagerDirectory
        {
            get
            {
                try
                {
                    // Settings live under the per-user local application data folder, e.g.
                    // ...\AppData\Local\NordaVo\GateManager.
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "NordaVo", "GateManager");
                }
                catch (Exception e)
                {
                    Logging.FSLogError(LogGateManager.General, e);
                }

                // An empty result tells callers the folder could not be resolved; they check for
                // it rather than catch.
                return string.Empty;
            }
        }

        /// <summary>
        /// GetSettingsFilePath
        /// </summary>
        internal static string GetSettingsFilePath(string product, Version version)
        {
            // Check
            if (string.IsNullOrWhiteSpace(product) || version == null)
            {
                // Both are required because they form the file path; callers treat the empty
                // string as "no file".
                Logging.FSLogError(LogGateManager.General, "Product name or version is not set.");
                return string.Empty;
            }

            // Check
            var directory = GateManagerDirectory;
            if (string.IsNullOrWhiteSpace(directory))
            {
                Logging.FSLogError(LogGateManager.General, "Gate Manager directory is not set.");
                return string.Empty;
            }

            // Create the filename we want to save/load user settings from
            var filename = $"{product}.json";

            // We have to combine 3 path strings together to make our settings file path
            return Path.Combine(directory, version.Major.ToString(), filename);
        }
    }
}
