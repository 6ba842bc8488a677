/*
 * Hosts the modal early adopter dialog through the UIThread base, building a GateManagerUI from
 * the feedback switch and UI flags given at construction. On close it copies the window's
 * RestartRequested before calling the base handler, so the result stays readable on this object
 * after the dialog ends.
 */
using System;

namespace GateManagerManaged
{
    internal class EarlyAdopterProgramUIThread : UIThread<GateManagerUI>
    {
        public EarlyAdopterProgramUIThread(GateManager gateManager, IntPtr hWndParent, UIFlags uiFlags, bool allowFeedback) : base(gateManager, hWndParent, useModal: true)
        {
            UIFlags = uiFlags;
            _allowFeedback = allowFeedback;
        }

        public UIFlags UIFlags { get; private set; }
        public bool RestartRequested { get; private set; }

        protected override GateManagerUI CreateWindow(CompositeGateManager compositeGateManager)
        {
            return new GateManagerUI(compositeGateManager, _allowFeedback, UIFlags);
        }

        protected override void OnWindowClosed(object sender, EventArgs e)
        {
            // If Window is null, RestartRequested keeps its default of false.
            if (null != Window)
            {
                RestartRequested = Window.RestartRequested;
            }
            base.OnWindowClosed(sender, e);
        }

        private bool _allowFeedback;
    }
}
