/*
 * A restart prompt that binds to its own text properties through DataContext = this and reports
 * the choice through RestartRequested. The Restart Now click is the only code shown that sets it
 * to true.
 */
using System.Windows;

namespace GateManagerManaged
{
    public partial class RestartPrompt : GateManagerWindowBase
    {
        public RestartPrompt(GateManagerConfig gateManagerConfig) : base(gateManagerConfig)
        {
            InitializeComponent();
            DataContext = this;

            _restartNowButton.Click += OnRestartNowButtonClick;
        }

        private void OnRestartNowButtonClick(object sender, RoutedEventArgs e)
        {
            RestartRequested = true;
            Close();
        }

        public bool RestartRequested { get; set; } = false;

        public string RestartMessage { get; set; } = "You must restart to apply these changes.";

        public string RestartNowText { get; set; } = "Restart Now";

        public string RestartLaterText { get; set; } = "Restart Later";
    }
}
