using System;
using System.Collections.Generic;

namespace GateManagerManaged
{
    /// <summary>
    /// FeatureGatesSetting differ from FeatureFlags in that each individual feature gate needs to know its state from the
    /// service, the user and the resulting state at the time of evaluation.
    /// </summary>
    public class FeatureGateSettings
    {
        /// <summary>
        /// Version. Version can be the version of the product in string form. This can be used to verify that the version saved to file represents
        /// the installed version.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// FeatureGates. FeatureGates is a dictionary of specific FeatureGateSetting identified by the feature's string name.
        /// </summary>
        public Dictionary<string, FeatureGateSetting> FeatureGates { get; set; } = new Dictionary<string, FeatureGateSetting>();

        /// <summary>
        /// FeatureGateSettings required by the JSON serializer.
        /// </summary>
        public FeatureGateSettings() { }

        /// <summary>
        /// FeatureGateSettings.
        /// </summary>
        public FeatureGateSettings(Version version, Dictionary<string, FeatureGateSetting> featureGates)
        {
            // A null version is stored as an empty string so the property never holds null.
            Version = version?.ToString() ?? string.Empty;
            // The caller's dictionary is kept by reference, not copied, and may be null here,
            // unlike the parameterless constructor's default.
            FeatureGates = featureGates;
        }
    }

    /// <summary>
    /// FeatureGateSetting. User and Service state are not needed at design time, but are needed at runtime
    /// when Gate Manager can be online or offline.
    /// </summary>
    public class FeatureGateSetting
    {
        /// <summary>
        /// FeatureGateSetting required by the JSON serializer.
        /// </summary>
        public FeatureGateSetting() { }

        /// <summary>
        /// FeatureGateSetting.
        /// </summary>
        /// <param name="userEnabled"></param>
        /// <param name="serviceEnabled"></param>
        /// <param name="isEnabled"></param>
        public FeatureGateSetting(bool? userEnabled, bool? serviceEnabled, bool? isEnabled)
        {
            UserEnabled = userEnabled;
            ServiceEnabled = serviceEnabled;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// HasValues
        /// </summary>
        public bool HasValues()
        {
            // True when any one of the three states is set; a setting with all three null carries
            // no information.
            if (UserEnabled != null)
            {
                return true;
            }

            if (ServiceEnabled != null)
            {
                return true;
            }

            // IsEnabled is checked too, so a setting holding only a last evaluation still counts
            // as having values.
            if (IsEnabled != null)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// UserEnabled. In order for a user to override the value of an application's feature gate.
        /// </summary>
        public bool? UserEnabled { get; set; }

        /// <summary>
        /// ServiceEnabled. Allow Gate Manager to disable a feature id, when the current version of the
        /// application is having an issue. UserEnabled should always take precedence over ServiceEnabled.
        /// If User Enabled feature gate value is set to true, then ServiceEnabled should be ignored.
        /// </summary>
        public bool? ServiceEnabled { get; set; }

        /// <summary>
        /// IsEnabled. FeatureGateSetting's last known evaluation of IsEnabled.
        /// </summary>
        public bool? IsEnabled { get; set; }
    }
}
