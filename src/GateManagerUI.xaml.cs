using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace GateManagerManaged
{
    /// <summary>
    /// The early adopter program dialog: a check box per beta feature the user may override. It is
    /// shown modally, so Cancel (IsCancel) closes it without changes.
    /// </summary>
    internal partial class GateManagerUI : GateManagerWindowBase
    {
        private readonly CompositeGateManager _compositeGateManager;
        private readonly string? _feedbackUrl;
        private List<BetaFeatureChoice> _choices = new();

        public GateManagerUI(CompositeGateManager compositeGateManager, bool allowFeedback, UIFlags uiFlags)
            : base(compositeGateManager.PrimaryGateManager.GateManagerConfig)
        {
            InitializeComponent();
            _compositeGateManager = compositeGateManager;

            // Feedback is offered only when allowed and the host gives the address to open.
            if (allowFeedback && compositeGateManager.PrimaryGateManager.GateManagerConfig.LocalizedStrings.TryGetValue("FeedbackUrl", out _feedbackUrl))
            {
                _feedbackButton.Visibility = Visibility.Visible;
            }

            _feedbackButton.Click += OnFeedbackButtonClick;
            _resetButton.Click += OnResetButtonClick;
            _okButton.Click += OnOkButtonClick;

            LoadFeatures();
        }

        /// <summary>
        /// True when the user chose Restart Now in the restart prompt.
        /// </summary>
        public bool RestartRequested { get; private set; }

        private void LoadFeatures()
        {
            _choices = _compositeGateManager.GetComplexFeatureGatesCopy(true, true).Values.Select(featureGate => new BetaFeatureChoice(featureGate)).ToList();
            _featureList.ItemsSource = _choices;
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            var gateManager = _compositeGateManager.PrimaryGateManager;
            foreach (var choice in _choices.Where(choice => choice.IsChecked != choice.FeatureGate.IsEnabled))
            {
                gateManager.OverrideFeatureGate(choice.FeatureGate.FeatureId, choice.IsChecked);
            }

            _ = gateManager.SendTelemetryAsync(GateManagerTelemetryReasons.BetaFeaturesStateChanged);

            if (gateManager.IsRestartRequired)
            {
                var restartPrompt = new RestartPrompt(gateManager.GateManagerConfig) { Owner = this };
                restartPrompt.ShowDialog();
                RestartRequested = restartPrompt.RestartRequested;
            }

            Close();
        }

        private void OnResetButtonClick(object sender, RoutedEventArgs e)
        {
            _compositeGateManager.PrimaryGateManager.ClearFeatureGatesOverride();
            LoadFeatures();
        }

        private void OnFeedbackButtonClick(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(_feedbackUrl!) { UseShellExecute = true });
        }

        /// <summary>
        /// One check box: the gate and whether the user wants it enabled.
        /// </summary>
        private sealed class BetaFeatureChoice
        {
            public BetaFeatureChoice(ComplexFeatureGate featureGate)
            {
                FeatureGate = featureGate;
                IsChecked = featureGate.IsEnabled;
            }

            public ComplexFeatureGate FeatureGate { get; private set; }

            public bool IsChecked { get; set; }
        }
    }
}
