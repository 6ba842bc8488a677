using System;

namespace GateManagerManaged
{
    /// <summary>
    /// IFeatureFlagService is the service that tells the states of feature flags.
    /// </summary>
    internal interface IFeatureFlagService
    {
        /// <summary>
        /// Raised when a flag changes on the service. A null IsEnabled means the flag is no longer defined.
        /// </summary>
        event EventHandler<FeatureStateChangedEventArgs> FeatureStateChanged;

        /// <summary>
        /// Initialize connects to the service for the product and version.
        /// </summary>
        void Initialize(string product, Version version);

        /// <summary>
        /// Destroy disconnects from the service.
        /// </summary>
        void Destroy();

        /// <summary>
        /// GetFeatureFlagState
        /// </summary>
        FeatureFlagStates GetFeatureFlagState(string featureId);
    }
}
