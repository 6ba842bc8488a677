using System;

namespace GateManagerManaged
{
    /// <summary>
    /// FeatureStyles describe how a feature gate behaves. They can be combined.
    /// </summary>
    [Flags]
    public enum FeatureStyles
    {
        /// <summary>
        /// Disabled by default, keeps the state of its first query and is a production feature.
        /// </summary>
        None = 0,

        /// <summary>
        /// The feature is enabled when nothing else decides.
        /// </summary>
        DefaultEnabled = 1 << 0,

        /// <summary>
        /// Every query returns the current state instead of the state of the first query.
        /// </summary>
        UseRealTimeState = 1 << 1,

        /// <summary>
        /// The feature belongs to the early adopter program.
        /// </summary>
        BetaFeature = 1 << 2,
    }
}
