namespace GateManagerManaged
{
    /// <summary>
    /// UIType names the Gate Manager windows.
    /// </summary>
    public enum UIType
    {
        /// <summary>
        /// The diagnostic window.
        /// </summary>
        Diagnostics,

        /// <summary>
        /// The early adopter program dialog.
        /// </summary>
        EarlyAdopterProgram,
    }
}
