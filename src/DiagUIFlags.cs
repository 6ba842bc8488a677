using System;

namespace GateManagerManaged
{
    /// <summary>
    /// DiagUIFlags for the diagnostic window.
    /// </summary>
    [Flags]
    public enum DiagUIFlags
    {
        None = 0,
    }
}
