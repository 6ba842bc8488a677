/*
 * Shows the complex feature gates of a CompositeGateManager in a list, with admin suppression
 * state and product details in the status bar. Refresh rebuilds the list from a copy of the
 * manager's gates. The ComplexFeatureGateStateChanged handler swaps in a changed gate matched by
 * FeatureId. Both changes run through the dispatcher. The event subscription made in the
 * constructor is removed in OnClosed.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace GateManagerManaged
{
    internal partial class DiagnosticWindow : GateManagerWindowBase
    {
        private nint _handle;
        private readonly CompositeGateManager _compositeGateManager;
        /// <summary>
        /// Bound as ItemsSource, so clearing, adding or replacing items updates the list view.
        /// </summary>
        private readonly ObservableCollection<ComplexFeatureGate> _complexFeatureGates = new();

        #region Constructor
        public DiagnosticWindow(CompositeGateManager compositeGateManager)
            : base(compositeGateManager.PrimaryGateManager.GateManagerConfig)
        {
            InitializeComponent();
             _featureListView.ItemsSource = _complexFeatureGates;

            _compositeGateManager = compositeGateManager;
            _compositeGateManager.ComplexFeatureGateStateChanged += OnComplexFeatureGateStateChanged;

            UpdateStatusBar();
            Refresh();
        }

        #endregion Constructor

        #region Properties
        public nint Handle
        {
            get
            {
                // WindowInteropHelper gives IntPtr.Zero before the window has a native handle, so
                // the lookup is retried on later reads until it succeeds.
                if (_handle == IntPtr.Zero)
                {
                    _handle = new WindowInteropHelper(this).Handle;
                }
                return _handle;
            }
        }
        #endregion Properties

        #region Privates
        public void Refresh()
        {
            // Queued on the dispatcher because the bound collection must change on the window's
            // thread. The list is cleared first, so each call replaces the contents, and a null
            // copy leaves the list empty.
            Dispatcher.BeginInvoke(() =>
            {
                _complexFeatureGates.Clear();
                var featureGates = _compositeGateManager.GetComplexFeatureGatesCopy(false, false);
                if (featureGates != null)
                {
                    foreach (var item in featureGates)
                    {
                        _complexFeatureGates.Add(item.Value);
                    }
                }
            });
        }

        private void UpdateStatusBar()
        {
            // Produces "Beta", "Production" or "Beta and Production"; with both flags true the
            // label reads "Admin Suppressed Beta and Production Features!", and with neither the
            // label is cleared.
            string checkedFeaturesPostfix = string.Empty;
            if (GateManager.GateManagerStates.BetaFeaturesAdminSuppressed == true)
            {
                checkedFeaturesPostfix = "Beta";
            }

            if (GateManager.GateManagerStates.ProductionFeaturesAdminSuppressed == true)
            {
                if (!string.IsNullOrWhiteSpace(checkedFeaturesPostfix))
                {
                    checkedFeaturesPostfix = $"{checkedFeaturesPostfix} and Production";
                }
                else
                {
                    checkedFeaturesPostfix = "Production";
                }
            }

            if (!string.IsNullOrWhiteSpace(checkedFeaturesPostfix))
            {
                _rightLabel.Content = $"Admin Suppressed {checkedFeaturesPostfix} Features!";
            }
            else
            {
                _rightLabel.Content = null;
            }


            // Without a config the left label is cleared and the product details are skipped.
            GateManagerConfig? gmConfig = _compositeGateManager.PrimaryGateManager.GateManagerConfig;
            if (gmConfig == null)
            {
                _leftLabel.Content = null;
                return;
            }

            string productDisplayName = gmConfig.Product;
            // Dependents are joined with ", " inside parentheses: product A with dependents B and
            // C gives "A (B, C)".
            if (gmConfig.DependentProducts?.Count > 0)
            {
                string dependents = gmConfig.DependentProducts[0];
                for (int i = 1; i < gmConfig.DependentProducts.Count; i++)
                {
                    dependents = $"{dependents}, {gmConfig.DependentProducts[i]}";
                }

                productDisplayName = $"{productDisplayName} ({dependents})";
            }
            _leftLabel.Content = $"{productDisplayName} {gmConfig.Version} | {gmConfig.ProcessId} | {gmConfig.Locale.DisplayName} | { (gmConfig.IsOnline ? "Online" : "Offline")}";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing stops the manager from queuing updates to a closed window and from
            // holding a reference to it.
            _compositeGateManager.ComplexFeatureGateStateChanged -= OnComplexFeatureGateStateChanged;
            _complexFeatureGates.Clear();
            base.OnClosed(e);
        }

        private void OnComplexFeatureGateStateChanged(ComplexFeatureGate complexFeatureGate)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Only a gate already listed under the same FeatureId is replaced; unknown gates
                // are ignored. Index assignment raises a replace notification, so the row
                // refreshes.
                for (int i = 0; i < _complexFeatureGates.Count; i++)
                {
                    if (_complexFeatureGates[i].FeatureId == complexFeatureGate.FeatureId)
                    {
                        _complexFeatureGates[i] = complexFeatureGate;
                        break;
                    }
                }
            });
        }
        #endregion Privates
    }
}
