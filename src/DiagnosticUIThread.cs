/*
 * Hosts a diagnostic window through the UIThread base, opened non-modal, and builds that window
 * from the CompositeGateManager the base passes to CreateWindow.
 */
using System;

namespace GateManagerManaged
{
    internal class DiagnosticUIThread : UIThread<DiagnosticWindow>
    {
        public DiagnosticUIThread(GateManager gateManager, IntPtr hWndParent, DiagUIFlags diagUIFlags) : base(gateManager, hWndParent, useModal: false)
        {
            DiagUIFlags = diagUIFlags;
        }

        /// <summary>
        /// Set only by the constructor and readable by callers.
        /// </summary>
        public DiagUIFlags DiagUIFlags { get; private set; }

        protected override DiagnosticWindow CreateWindow(CompositeGateManager compositeGateManager)
        {
            return new DiagnosticWindow(compositeGateManager);
        }
    }
}
