/*
 * Runs a WPF window of type T on a dedicated STA thread with its own dispatcher loop. ShowWindow
 * either restores an existing window or starts a thread that builds a CompositeGateManager,
 * creates the window through the subclass's CreateWindow and runs the dispatcher. Closing the
 * window raises WindowStateChanged with false and posts a dispatcher shutdown, which ends that
 * thread. CloseWindow closes the window through its dispatcher and waits for the thread. The
 * Window property is read from caller threads but set on the UI thread.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GateManagerManaged
{
    internal abstract class UIThread<T> where T : Window
    {
        private GateManager _gateManager;
        private bool _useGateManagerLocale;
        private bool _useModal;

        public UIThread(GateManager gateManager, nint hWndParent, bool useGateManagerLocale = true, bool useModal = false)
        {
            _gateManager = gateManager;
            _useGateManagerLocale = useGateManagerLocale;
            _useModal = useModal;
            HWndParent = hWndParent;

        }

        protected abstract T CreateWindow(CompositeGateManager compositeGateManager);

        #region Events
        /// <summary>
        /// Raised with true when the window loads or is shown again, and with false when it closes.
        /// </summary>
        public event Action<IntPtr, bool> WindowStateChanged;   // Wnd, State
        #endregion Events

        #region Properties

        public IntPtr HWndParent { get; private set; }

        protected T? Window { get; private set; }

        protected CompositeGateManager CompositeGateManager { get; private set; }

        #endregion

        #region Privates

        private void InitializeUI()
        {
            CompositeGateManager = new(_gateManager);
            Window = CreateWindow(CompositeGateManager);
            Window.DataContext = CompositeGateManager;

            Window.Loaded += OnWindowLoaded;
            Window.Closed += OnWindowClosed;

            // Sets a native handle as owner because the parent is identified by an HWND, not a WPF
            // Window.
            new WindowInteropHelper(Window).Owner = HWndParent;
            // A modal window returns from ShowDialog once closed; Dispatcher.Run then takes the
            // shutdown that OnWindowClosed posted.
            if (_useModal)
            {
                Window.ShowDialog();
            }
            else
            {
                Window.Show();
            }
        }

        protected virtual void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            WindowStateChanged?.Invoke(WindowHandle, true);
        }

        protected virtual void OnWindowClosed(object sender, EventArgs e)
        {
            CloseDiagnosticWindow();

            // BeginInvokeShutdown posts the shutdown, so Dispatcher.Run returns after pending work
            // and the thread ends; clearing Window lets the next ShowWindow start a fresh thread.
            Window?.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            Window = null;
        }


        private void ShowDiagnosticWindow()
        {
            if (Window.WindowState == WindowState.Minimized)
            {
                Window.WindowState = WindowState.Normal;
            }

            WindowStateChanged?.Invoke(WindowHandle, true);

        }

        private void CloseDiagnosticWindow()
        {
            WindowStateChanged?.Invoke(WindowHandle, false);
        }


        #endregion Privates


        #region Publics

        public bool ShowWindow()
        {
            if (Window != null)
            {
                FSLogging.Logging.FSLog(LogGateManager.General, "Gate Manager Diagnostic UI is already running.");
                // The window belongs to the UI thread, so restoring it must run there; Invoke
                // waits until it is done.
                Window.Dispatcher.Invoke(() =>
                {
                    ShowDiagnosticWindow();
                });
                return true;
            }

            // STA is required for WPF windows; Dispatcher.Run keeps the thread pumping until
            // OnWindowClosed posts shutdown. True is returned without waiting for the window to
            // appear.
            Thread uiThread = new(() =>
            {
                InitializeUI();
                Dispatcher.Run();
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();

            return true;
        }

        public void CloseWindow()
        {
            if (Window == null)
            {
                FSLogging.Logging.FSLog(LogGateManager.General, "No window to close.");
                return;
            }

            // The dispatcher is captured first because closing runs OnWindowClosed, which sets
            // Window to null before the thread is joined.
            var window = Window.Dispatcher;
            window.Invoke(() =>
            {
                Window.Close();
            });

            try
            {
                // Waits up to 15000 ms for the UI thread to finish; a timeout is only logged.
                if (window.Thread.Join(3 * 5000) == false)
                {
                    FSLogging.Logging.FSLogError(LogGateManager.General, $"UI thread is not exiting after specified timeout.");
                }
            }
            catch (Exception ex)
            {
                FSLogging.Logging.FSLogError(LogGateManager.General, ex, 108u);
            }
        }

        public IntPtr WindowHandle
        {
            get
            {
                // The handle is looked up once a window exists and then cached; it can also be set
                // directly.
                if (_windowHandle == IntPtr.Zero && Window != null)
                {
                    _windowHandle = new WindowInteropHelper(Window).Handle;
                }
                return _windowHandle;
            }
            set
            {
                _windowHandle = value;
            }
        }
        private IntPtr _windowHandle;

        #endregion Publics
    }
}
