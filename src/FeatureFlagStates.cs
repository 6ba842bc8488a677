namespace GateManagerManaged
{
    /// <summary>
    /// FeatureFlagStates as told by the feature flag service.
    /// </summary>
    internal enum FeatureFlagStates
    {
        NotAbleToDetermine,
        NotDefined,
        On,
        Off,
    }
}
