using System;

namespace GateManagerManaged
{
    /// <summary>
    /// IGateManagerCallback is implemented by the host to be told of changes.
    /// </summary>
    public interface IGateManagerCallback
    {
        /// <summary>
        /// OnFeatureStateChanged is called when a feature that was already queried changes its state.
        /// </summary>
        void OnFeatureStateChanged(string featureId, bool isEnabled);

        /// <summary>
        /// Restart is called when changed features need a restart of the product.
        /// </summary>
        void Restart();

        /// <summary>
        /// OnUIStateChanged is called when a Gate Manager window is shown or closed.
        /// </summary>
        void OnUIStateChanged(UIType uiType, IntPtr hWnd, bool visible);
    }
}
