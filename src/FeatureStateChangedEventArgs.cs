/*
 * Carries event data for one feature: its id and enabled state, both set only in the constructor
 * and read-only afterwards, with a null IsEnabled passed through unchanged.
 */
using System;

namespace GateManagerManaged
{
    /// <summary>
    /// FeatureStateChangedEventArgs
    /// </summary>
    internal class FeatureStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// FeatureStateChanged
        /// </summary>
        public FeatureStateChangedEventArgs(string featureId, bool? isEnabled)
        {
            FeatureId = featureId;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// FeatureId
        /// </summary>
        public string FeatureId { get; private set; }

        /// <summary>
        /// IsEnabled
        /// </summary>
        public bool? IsEnabled { get; private set; }
    }
}
