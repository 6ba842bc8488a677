namespace GateManagerManaged
{
    /// <summary>
    /// FeatureGate holds a feature's ID, its styles and the texts the windows show for it.
    /// </summary>
    public class FeatureGate
    {
        /// <summary>
        /// FeatureGate
        /// </summary>
        public FeatureGate(string featureId, FeatureStyles featureStyle)
        {
            FeatureId = featureId;
            FeatureStyle = featureStyle;
        }

        /// <summary>
        /// FeatureGate copies the values of another feature gate.
        /// </summary>
        public FeatureGate(FeatureGate featureGate)
            : this(featureGate.FeatureId, featureGate.FeatureStyle)
        {
            DisplayName = featureGate.DisplayName;
            Description = featureGate.Description;
        }

        /// <summary>
        /// FeatureId
        /// </summary>
        public string FeatureId { get; private set; }

        /// <summary>
        /// FeatureStyle
        /// </summary>
        public FeatureStyles FeatureStyle { get; private set; }

        /// <summary>
        /// DisplayName, localized by the host.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Description, localized by the host.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// IsBetaFeature
        /// </summary>
        public bool IsBetaFeature => FeatureStyle.HasFlag(FeatureStyles.BetaFeature);

        /// <summary>
        /// DefaultEnabled
        /// </summary>
        public bool DefaultEnabled => FeatureStyle.HasFlag(FeatureStyles.DefaultEnabled);

        /// <summary>
        /// UseRealTimeState
        /// </summary>
        public bool UseRealTimeState => FeatureStyle.HasFlag(FeatureStyles.UseRealTimeState);
    }
}
