using System;

namespace GateManagerManaged
{
    /// <summary>
    /// UIFlags for the early adopter program dialog.
    /// </summary>
    [Flags]
    public enum UIFlags
    {
        None = 0,
    }
}
