using System;
using LaunchDarkly.Sdk;
using static FSLogging.Logging;

namespace GateManagerManaged
{
    internal partial class LaunchDarklyCommunicator
    {
        /// <summary>
        /// Handles FlagValueChanged of the shared client, or of the isolated copy, whose event type is
        /// FlagValueChangeEvent of that copy's assembly; so T stands for either and is read through dynamic.
        /// A flag removed from the service is reported as null, like NotDefined at start.
        /// </summary>
        private void OnServiceFeatureFlagChanged<T>(object? sender, T e)
        {
            dynamic flagValueChangeEvent = e!;
            string featureId = flagValueChangeEvent.Key;

            bool? isEnabled = null;
            if (!flagValueChangeEvent.Deleted)
            {
                LdValue newValue = flagValueChangeEvent.NewValue;
                isEnabled = newValue.AsBool;
            }

            FSLog(LogGateManager.General, "Feature flag changed on service - {0} = {1}", featureId, isEnabled?.ToString() ?? "not defined");
            FeatureStateChanged?.Invoke(this, new FeatureStateChangedEventArgs(featureId, isEnabled));
        }
    }
}
