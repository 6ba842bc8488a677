namespace GateManagerManaged
{
    /// <summary>
    /// GateManagerTelemetryReasons tell why telemetry is sent.
    /// </summary>
    internal enum GateManagerTelemetryReasons
    {
        Initialization,
        BetaFeaturesStateChanged,
    }
}
