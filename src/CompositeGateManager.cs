using System;
using System.Collections.Generic;

namespace GateManagerManaged
{
    /// <summary>
    /// CompositeGateManager is what the windows show: the gates of the host's GateManager.
    /// </summary>
    internal class CompositeGateManager
    {
        /// <summary>
        /// CompositeGateManager
        /// </summary>
        public CompositeGateManager(GateManager gateManager)
        {
            PrimaryGateManager = gateManager;
        }

        /// <summary>
        /// PrimaryGateManager
        /// </summary>
        public GateManager PrimaryGateManager { get; private set; }

        /// <summary>
        /// ComplexFeatureGateStateChanged of the primary GateManager.
        /// </summary>
        public event Action<ComplexFeatureGate> ComplexFeatureGateStateChanged
        {
            add { PrimaryGateManager.ComplexFeatureGateStateChanged += value; }
            remove { PrimaryGateManager.ComplexFeatureGateStateChanged -= value; }
        }

        /// <summary>
        /// GetComplexFeatureGatesCopy of the primary GateManager.
        /// </summary>
        public IReadOnlyDictionary<string, ComplexFeatureGate> GetComplexFeatureGatesCopy(bool betaFeaturesOnly, bool overridableFeaturesOnly)
        {
            return PrimaryGateManager.GetComplexFeatureGatesCopy(betaFeaturesOnly, overridableFeaturesOnly);
        }
    }
}
