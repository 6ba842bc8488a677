using FSLogging;
using System;
using System.Collections.Generic;

namespace GateManagerManaged
{
    /// <summary>
    ///  Implement gates for early adopter program
    /// </summary>
    internal sealed class GateManagerFeatureGates : IDisposable
    {
        /// <summary>
        /// Switch to allow Gate manager process to spawn feedback window.
        /// Used when the gate manager is not available.
        /// </summary>
        const bool _allowSendFeedback = true;

        private static readonly List<FeatureGate> _featureGates;
        private readonly GateManager _gateManager;

        /// <summary>
        /// Define FeatureGates
        /// GateManager.AllowSendFeedback: enable the feedback button.
        /// </summary>
        static GateManagerFeatureGates()
        {
            // Real-time state with default enabled, so the feedback gate is on unless its state
            // says otherwise.
            FeatureStyles featureStyle = FeatureStyles.UseRealTimeState | FeatureStyles.DefaultEnabled;

            _featureGates = new List<FeatureGate>()
            {
                new FeatureGate("GateManager.AllowSendFeedback", featureStyle),
            };
        }

        /// <summary>
        /// Constructor. Initializes GateManager
        /// </summary>
        /// <param name="isOnline"></param>
        public GateManagerFeatureGates(bool isOnline)
        {
            // Builds a private gate manager for this class's own gate; it is independent of the
            // shared factory instances.
            GateManagerConfig gateManagerConfig = new GateManagerConfig("GateManager", new Version(1, 0), isOnline, _featureGates);

            GateManager gateManager = new GateManager();
            // A failed Initialize leaves the field null; Dispose and AllowSendFeedback both handle
            // that case.
            if (gateManager.Initialize(gateManagerConfig))
            {
                _gateManager = gateManager;
            }
        }

        /// <summary>
        /// Dispose, which release the gateManager instance.
        /// </summary>
        public void Dispose()
        {
            _gateManager?.Dispose();
        }

        /// <summary>
        ///  Allow to display Feedback button in GateManagerUI dialog
        /// </summary>
        public bool AllowSendFeedback
        {
            get
            {
                // Falls back to the built-in switch when initialization failed and no gate manager
                // is held, so feedback stays allowed.
                return _gateManager?.IsFeatureEnabledExternal("GateManager.AllowSendFeedback") ?? _allowSendFeedback;
            }
        }
    }
}
