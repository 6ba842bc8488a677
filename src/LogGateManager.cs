namespace GateManagerManaged
{
    /// <summary>
    /// Logging categories of the Gate Manager; every Logging call passes one of them.
    /// </summary>
    internal enum LogGateManager
    {
        General,
    }
}
