using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FSLogging;
using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Client;


namespace GateManagerManaged
 {
    public sealed class GateManager : IDisposable
        {
        private GateManagerConfig _gateManagerConfig;
        private IFeatureFlagService _featureFlagService;
        private readonly object _serviceLock = new object();
        private FeatureGateSettings _featureGateSettings;
        private readonly Dictionary<string, ComplexFeatureGate> _featureStates = new Dictionary<string, ComplexFeatureGate>();
        private readonly List<IGateManagerCallback> _gateManagerCallbacks = new List<IGateManagerCallback>();
#if WINDOWS
        private EarlyAdopterProgramUIThread _earlyAdopterProgramUIThread;
        private DiagnosticUIThread _diagnosticUIThread;
#endif

		internal static GateManagerStates GateManagerStates { get; set; } = new GateManagerStatesFromStorage();
        internal static bool AsyncQueryFeatureGateService { get; set; } = true;
        internal static bool DumpFeatureGatesDiagnostics { get; set; } = true;
        // Should only be accessed in a thread-safe way (lock(_featureStates))
        private static bool? _betaFeaturesUserSuppressed;
        // Should only be accessed in a thread-safe way (lock(_featureStates))
        private static bool? _productionFeaturesUserSuppressed;
        private Task _taskQueryFeatureGateService;
        private Task _taskTelemetry;

        internal event Action<ComplexFeatureGate> ComplexFeatureGateStateChanged;

        internal GateManager()
        {
        }

        ~GateManager()
        {
            Destroy();
        }

        #region <IDisposable>

        public void Dispose()
        {
            Destroy();
        }

        #endregion IDisposable

        /// <summary>
        /// Requires a config with a non-blank product and a version. The stored states are loaded
        /// and the service query starts here.
        /// </summary>
        internal bool Initialize(GateManagerConfig gateManagerConfig)
        {
            if (gateManagerConfig == null)
            {
                Logging.FSLogError(LogGateManager.General, "Gate Manager Config is not initialized.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(gateManagerConfig.Product))
            {
                Logging.FSLogError(LogGateManager.General, "Gate Manager Config Product name is empty.");
                return false;
            }

            if (gateManagerConfig.Version == null)
            {
                Logging.FSLogError(LogGateManager.General, "Gate Manager Config Product version is not set.");
                return false;
            }

            _gateManagerConfig = gateManagerConfig;

            LoadFeaturesStates();

            return true;
        }

        public bool UpdateConfiguration(GateManagerConfig gateManagerConfig)
        {
            // Both configs must be non-null. Initialize must have succeeded before this is called.
            if (_gateManagerConfig == null || gateManagerConfig == null)
            {
                Logging.FSLogError(LogGateManager.General, "Gate Manager Config is null.");
                return false;
            }

            // Update locale
            bool localeChanged = !_gateManagerConfig.Locale.Equals(gateManagerConfig.Locale);
            if (localeChanged)
            {
                Logging.FSLogInformation(LogGateManager.General, $"{_gateManagerConfig.Product} {_gateManagerConfig.Version} - Change locale from {_gateManagerConfig.Locale} to {gateManagerConfig.Locale}");
                _gateManagerConfig.Locale = gateManagerConfig.Locale;
                _gateManagerConfig.LocalizedStrings = gateManagerConfig.LocalizedStrings;
            }

            // Only gates already known are updated. Features that are new in the passed config are
            // ignored until the next load.
            foreach (var featureGate in gateManagerConfig.FeatureGates)
            {
                ComplexFeatureGate complexFeatureGate = null;
                if (_featureStates.TryGetValue(featureGate.FeatureId, out complexFeatureGate))
                {
                    if (localeChanged)
                    {
                        // Update GateManagerConfig with Display Name and Description, they are updated in GetFeatureGatesLocalizedStrings
                        complexFeatureGate.DisplayName = featureGate.DisplayName;
                        complexFeatureGate.Description = featureGate.Description;
                    }
                }
            }

            // The windows are rebuilt so that templates and strings are reloaded for the new
            // locale.
            if (localeChanged)
            {
                // Re-show UI, so that all UI elements are re-instantiated, new templates are loaded and re-localized.
#if WINDOWS
                ReshowUI();
                ReshowDiagUI();
#endif
            }

            return true;
        }

        /// <summary>
        /// Also called from the finalizer, so every step tolerates fields that are already null.
        /// Calling it more than once is harmless.
        /// </summary>
        internal bool Destroy()
        {
#if WINDOWS
            _earlyAdopterProgramUIThread?.CloseWindow();
            _earlyAdopterProgramUIThread = null;

            _diagnosticUIThread?.CloseWindow();
            _diagnosticUIThread = null;
#endif

            // Waits at most 5000 ms for each background task. A timeout is only logged, and the
            // task keeps running while the service below is destroyed.
            if (_taskQueryFeatureGateService != null)
            {
                try
                {
                    if (!_taskQueryFeatureGateService.Wait(5000))
                    {
                        Logging.FSLogError(LogGateManager.General, "Timeout query feature flag service. Product={0}, Version={1}", _gateManagerConfig?.Product, _gateManagerConfig?.Version.ToString());
                    }
                }
                catch (Exception e)
                {
                    Logging.FSLogError(LogGateManager.General, e);
                }

                _taskQueryFeatureGateService = null;
            }

            if (_taskTelemetry != null)
            {
                try
                {
                    if (!_taskTelemetry.Wait(5000))
                    {
                        Logging.FSLogError(LogGateManager.General, "Timeout sending telemetry. Product={0}, Version={1}", _gateManagerConfig?.Product, _gateManagerConfig?.Version.ToString());
                    }
                }
                catch (Exception e)
                {
                    Logging.FSLogError(LogGateManager.General, e);
                }

                _taskTelemetry = null;
            }

            lock (_serviceLock)
            {
                _featureFlagService?.Destroy();
                _featureFlagService = null;
            }

            // Clearing the states makes later lookups fail with "not found" instead of returning
            // stale gates.
            lock (_featureStates)
            {
                _featureStates.Clear();
            }

            _featureGateSettings = null;

            return true;
        }

        internal bool IsForProduct(string product, Version version)
        {
            if (_gateManagerConfig == null)
            {
                Logging.FSLogError(LogGateManager.General, "Feature Flag Config is not set.");
                return false;
            }

            // Only the product name is compared, ignoring case. The version argument is not used.
            return string.Compare(_gateManagerConfig.Product, product, true) == 0;
        }

        internal GateManagerConfig GateManagerConfig
            {
            get { return _gateManagerConfig; }
            }

        public bool RegisterCallback(IGateManagerCallback gateManagerCallback)
        {
            lock (_gateManagerCallbacks)
            {
                // The same listener cannot be registered twice. A duplicate returns false and is
                // logged.
                if (_gateManagerCallbacks.Contains(gateManagerCallback))
                {
                    Logging.FSLogError(LogGateManager.General, "Gate Manager Callback already exists. {0}", gateManagerCallback.ToString());
                    return false;
                }

                _gateManagerCallbacks.Add(gateManagerCallback);
            }

            return true;
        }

        public bool UnregisterCallback(IGateManagerCallback gateManagerCallback)
        {
            lock (_gateManagerCallbacks)
            {
                if (!_gateManagerCallbacks.Contains(gateManagerCallback))
                {
                    Logging.FSLogError(LogGateManager.General, "Gate Manager Callback doesn't exist. {0}", gateManagerCallback.ToString());
                    return false;
                }

                _gateManagerCallbacks.Remove(gateManagerCallback);
            }

            return true;
        }

        /// <summary>
        /// Returns a copy so callers can iterate without holding the list lock while they invoke
        /// listeners.
        /// </summary>
        private IGateManagerCallback[] GetCallbacks()
        {
            lock (_gateManagerCallbacks)
            {
                return _gateManagerCallbacks.ToArray();
            }
        }

        private ComplexFeatureGate GetComplexFeatureGate(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId))
            {
                Logging.FSLogError(LogGateManager.General, $"Feature Gate ID is empty.");
                return null;
            }

            ComplexFeatureGate complexFeatureGate;
            lock (_featureStates)
            {
                if (!_featureStates.TryGetValue(featureId, out complexFeatureGate))
                {
                    Logging.FSLogError(LogGateManager.General, "Feature Gate ID was not found in known Feature Gates. ID = {0}", featureId);
                    return null;
                }
            }

            return complexFeatureGate;
        }

        internal ComplexFeatureGate GetComplexFeatureGateCopy(string featureId)
        {
            return GetComplexFeatureGate(featureId)?.Clone();
        }

        internal IReadOnlyDictionary<string, ComplexFeatureGate> GetComplexFeatureGatesCopy(bool betaFeaturesOnly = true, bool overridableFeaturesOnly = true)
        {
            var d = new Dictionary<string, ComplexFeatureGate>();

            lock (_featureStates)
            {
                foreach (var kvp in _featureStates)
                {
                    var fg = kvp.Value;

                    // Process beta or production feature gates, depening on betaFeaturesOnly
                    if (!betaFeaturesOnly || fg.IsBetaFeature)
                    {
                        if (overridableFeaturesOnly)
                        {
                            // Is user overrideable?
                            if (fg.IsBetaFeature)
                            {
                                // Skip beta features if the beta program is suppressed by administrator
                                if (GateManagerStates.BetaFeaturesAdminSuppressed)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // Skip production features if the production program is suppressed by administrator
                                if (GateManagerStates.ProductionFeaturesAdminSuppressed)
                                {
                                    continue;
                                }
                            }

                            if (!fg.CanUserOverride)
                            {
                                continue;
                            }
                        }

                        // Clones are returned, so callers and telemetry cannot change the live
                        // gate state.
                        d.Add(kvp.Key, fg.Clone());
                    }
                }
            }

            return d;
        }

        internal void OverrideFeatureGate(string featureId, bool? userEnabled)
        {
            OverrideFeatureGates(new List<string>() { featureId }, userEnabled);
        }

        private void OverrideFeatureGates(List<string> featureIds, bool? userEnabled)
        {
            var complexFeatureGates = new List<ComplexFeatureGate>();

            foreach (var featureId in featureIds)
            {
                var complexFeatureGate = GetComplexFeatureGate(featureId);
                if (complexFeatureGate != null)
                {
                    // Setting the same override again is a no-op: no event, and no entry in the
                    // callback list. The save below still runs.
                    if (complexFeatureGate.UserEnabled != userEnabled)
                    {
                        bool prevEnabled = complexFeatureGate.IsEnabled;

                        complexFeatureGate.UserEnabled = userEnabled;

                        if (complexFeatureGate.IsEnabled != prevEnabled)
                        {
                            complexFeatureGates.Add(complexFeatureGate);
                        }

                        // The change event fires even when the effective state did not flip,
                        // because a different override alone alters the gate's visible state.
                        InvokeComplexFeatureStateChangedEventAsync(complexFeatureGate);
                    }
                }
            }

            // The save happens before callbacks, so listeners that read storage or diagnostics see
            // the new state.
            SaveFeatureStatesAndDumpDiagnostics();

            // Invoke callbacks after _featureStates lock is released and feature gate settings are saved.
            foreach (var complexFeatureGate in complexFeatureGates)
            {
                // Only invoke if state has been queried, prevents duplicate telemetry
                if (complexFeatureGate.IsFeatureStateQueried)
                {
                    InvokeFeatureStateChangedCallback(complexFeatureGate.FeatureId, complexFeatureGate.IsEnabled);
                }
            }
        }

        internal void ClearFeatureGatesOverride()
        {
            var featureIds = new List<string>();

            lock (_featureStates)
            {
                foreach (var kvp in _featureStates)
                {
                    var fg = kvp.Value;

                    if (!fg.IsBetaFeature)
                    {
                        continue;
                    }

                    featureIds.Add(fg.FeatureId);
                }
            }

            OverrideFeatureGates(featureIds, null);
        }

        // IsFeatureEnabledExternal() is used for external product requests which are undertaked on a per-case basis and documented
        public bool IsFeatureEnabledExternal(string featureId)
        {
            bool enabled = IsFeatureEnabled(featureId, true).GetValueOrDefault();

            Logging.FSLogInformation(LogGateManager.General, "Feature {0} enabled = {1}", featureId, enabled);

            return enabled;
        }

        // IsFeatureEnabled() is normally used internally to the software (isExternalCall = false)
        internal bool? IsFeatureEnabled(string featureId, bool isExternalCall = false)
        {
            var complexFeatureGate = GetComplexFeatureGate(featureId);
            if (complexFeatureGate == null)
            {
                Logging.FSLogWarning(LogGateManager.General, "Requested Feature Gate not found. ID = {0}", featureId);
                // An unknown feature is reported as disabled rather than null.
                // IsFeatureEnabledExternal also maps null to false.
                return false;
            }

            // Do not log internal queries, because log output diverges depending upon logging level
            if (!(isExternalCall))
            {
                // Return current enabled state
                return complexFeatureGate.IsEnabled;
            }

            // Query enabled state before returning
            //   If this is the first query, a telemetry will be sent too
            if (complexFeatureGate.IsFeatureStateQueried)
            {
                return complexFeatureGate.IsEnabled;
            }

            // Only the first external query marks the gate as queried and raises the change event.
            // Later queries just return the state.
            complexFeatureGate.IsFeatureStateQueried = true;

            InvokeComplexFeatureStateChangedEventAsync(complexFeatureGate);

            return complexFeatureGate.IsEnabled;
        }

#if WINDOWS
        public bool ShowUI(IntPtr hWndParent, UIFlags uiFlags)
        {
            if (_earlyAdopterProgramUIThread == null)
            {
                bool allowSendFeedback = false;
                // Feedback is offered only when online. Offline, no feature-gate lookup is made.
                if (_gateManagerConfig?.IsOnline ?? false)
                {
                    using (var gmfg = new GateManagerFeatureGates(_gateManagerConfig?.IsOnline ?? false))
                    {
                        allowSendFeedback = gmfg.AllowSendFeedback;
                    }
                }

                _earlyAdopterProgramUIThread = new EarlyAdopterProgramUIThread(this, hWndParent, uiFlags, allowSendFeedback);
                _earlyAdopterProgramUIThread.WindowStateChanged += OnEarlyAdopterProgramUIStateChanged;
            }

            // Reuses a window thread that is already open, so repeated calls show the same window.
            return _earlyAdopterProgramUIThread.ShowWindow();
        }

        public bool ShowDiagUI(IntPtr hWndParent, DiagUIFlags diagUIFlags)
        {
            if (_diagnosticUIThread == null)
            {
                _diagnosticUIThread = new DiagnosticUIThread(this, hWndParent, diagUIFlags);
                _diagnosticUIThread.WindowStateChanged += OnDiagUIStateChanged;
            }

            return _diagnosticUIThread.ShowWindow();
        }

        private void ReshowUI()
        {
            if (_earlyAdopterProgramUIThread != null)
            {
                IntPtr hWndParent = _earlyAdopterProgramUIThread.HWndParent;
                UIFlags uiFlags = _earlyAdopterProgramUIThread.UIFlags;

                _earlyAdopterProgramUIThread?.CloseWindow();
                _earlyAdopterProgramUIThread = null;

                ShowUI(hWndParent, uiFlags);
            }
        }

        private void ReshowDiagUI()
        {
            if (_diagnosticUIThread != null)
            {
                IntPtr hWndParent = _diagnosticUIThread.HWndParent;
                DiagUIFlags diagUIFlags = _diagnosticUIThread.DiagUIFlags;

                _diagnosticUIThread?.CloseWindow();
                _diagnosticUIThread = null;

                ShowDiagUI(hWndParent, diagUIFlags);
            }
        }

        private void OnEarlyAdopterProgramUIStateChanged(IntPtr hWnd, bool visible)
        {
            InvokeUIStateChangedEventAsync(UIType.EarlyAdopterProgram, hWnd, visible);

            if (!visible)
            {
                // The restart check happens when the window closes. The request runs on the thread
                // pool so that listener restarts do not block the closing UI thread.
                if (_earlyAdopterProgramUIThread?.RestartRequested ?? false)
                {
                    Task.Run(() =>
                    {
                        // Keep this non-configurable and never localize - this will only show in a locale relevant log and that seems odd.
                        Logging.FSLog(LogGateManager.General, "Features require restart in order to take effect. Requesting Restart of product.");
                        RequestRestart();
                    }).ConfigureAwait(false);
                }

                // Cleared on close, so the next ShowUI creates a new window thread.
                _earlyAdopterProgramUIThread = null;
            }
        }

        private void OnDiagUIStateChanged(IntPtr hWnd, bool visible)
        {
            if (!visible)
            {
                _diagnosticUIThread = null;
            }

            InvokeUIStateChangedEventAsync(UIType.Diagnostics, hWnd, visible);

        }
#endif

        /// <summary>
        /// True if any gate needs a restart. The check runs under the states lock.
        /// </summary>
        internal bool IsRestartRequired
        {
            get
            {
                lock (_featureStates)
                {
                    foreach (var kvp in _featureStates)
                    {
                        if (kvp.Value.IsRestartRequired)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        internal async Task SendTelemetryAsync(GateManagerTelemetryReasons reason, bool betaFeaturesOnly = true, bool overridableFeaturesOnly = true)
        {
            var complexFeatureGates = GetComplexFeatureGatesCopy(betaFeaturesOnly, overridableFeaturesOnly);

            await GateManagerTelemetry.Instance.SendTelemetryAsync(reason, _gateManagerConfig, complexFeatureGates).ConfigureAwait(false);
        }

        #region Feature States

        private void LoadFeaturesStates()
        {
            var featureGates = _gateManagerConfig?.FeatureGates;
            if (featureGates == null)
            {
                Logging.FSLogError(LogGateManager.General, $"No Feature Gates found.");
                return;
            }

            // One-time updating of Beta === User Suppressed
            //   Alpha/Beta features are not supported at this time, but desired behavior is for Beta Suppressed behavior to also suppress Alpha if it is ever supported.
            //   To map Beta === User Suppressed, but be able to initialize to Alpha/Beta capable GateManagerStatesFromStorage initialization,
            //   this first time initialization is necessary.
            if (_betaFeaturesUserSuppressed == null)
            {
                _betaFeaturesUserSuppressed = GateManagerStates.BetaFeaturesUserSuppressed;
                if (_betaFeaturesUserSuppressed == true)
                {
                    // Fix up scenario where storage was not written
                    GateManagerStates.BetaFeaturesUserSuppressed = false;
                }
            }
            if (_productionFeaturesUserSuppressed == null)
            {
                _productionFeaturesUserSuppressed = GateManagerStates.ProductionFeaturesUserSuppressed;
                if (_productionFeaturesUserSuppressed == true)
                {
                    // Fix up scenario where storage was not written
                    GateManagerStates.ProductionFeaturesUserSuppressed = false;
                }
            }

            // Warning - this code is brittle as atomic changes to GateManagerStates beyond the above suppression states can cause
            //   major changes in ComplexFeatureGate behavior. Lots of code constructs ComplexFeatureGates. Not implementing locking to keep fast.
            bool betaFeaturesAdminSuppressed = GateManagerStates.BetaFeaturesAdminSuppressed;
            bool productionFeaturesAdminSuppressed = GateManagerStates.ProductionFeaturesAdminSuppressed;

            _featureGateSettings = FeatureGateSettingsFactory.Instance.Load(_gateManagerConfig?.Product, _gateManagerConfig?.Version);

            lock (_featureStates)
            {
                _featureStates.Clear();

                foreach (var featureGate in featureGates)
                {
                    // A feature with no stored setting leaves featureGateSetting null. The gate is
                    // then built with null user, service and enabled-override values.
                    _featureGateSettings.FeatureGates.TryGetValue(featureGate.FeatureId, out FeatureGateSetting featureGateSetting);

                    bool? serviceEnabled = null;
                    // Offline, any cached service value is ignored, so the service layer has no
                    // effect on the gate.
                    if (_gateManagerConfig?.IsOnline ?? false)
                    {
                        serviceEnabled = featureGateSetting?.ServiceEnabled;
                    }

                    bool? userEnabled = featureGateSetting?.UserEnabled;
                    if (featureGate.IsBetaFeature)
                    {
                        // Is Beta Suppressed
                        if (_betaFeaturesUserSuppressed == true)
                        {
                            // On Beta Overriding, prevent UserOverride from remaining true, GateManagerStates.BetaFeaturesUserSuppressed
                            //   affects WPF users app only
                            userEnabled = false;    // Don't leave UserOverride set to true
                        }
                        // Beta Suppressed
                    }
                    else
                    {
                        // Is Production Suppressed
                        if (_productionFeaturesUserSuppressed == true)
                        {
                            // On Production Overriding, prevent UserOverride from remaining true, GateManagerStates.ProductionFeaturesUserSuppressed
                            //   affects WPF users app only
                            userEnabled = false;    // Don't leave UserOverride set to true
                        }
                        // Production Suppressed
                    }

                    var complexFeatureGate = new ComplexFeatureGate(featureGate, betaFeaturesAdminSuppressed, productionFeaturesAdminSuppressed, userEnabled, serviceEnabled, featureGateSetting?.IsEnabled);

                    _featureStates[featureGate.FeatureId] = complexFeatureGate;

                    // Gates are logged here only when offline. Online, each gate is logged later
                    // in UpdateFeatureServiceEnabled, once the service state arrives.
                    if (_gateManagerConfig?.IsOnline != true)
                    {
                        LogComplexFeatureGate("LoadFeaturesStates", complexFeatureGate);
                    }
                }
            }

            // Preventive updating of Beta === User Suppressed
            if (_betaFeaturesUserSuppressed == true || _productionFeaturesUserSuppressed == true)
            {
                // Need to update user settings and sync up diagnostics
                SaveFeatureStatesAndDumpDiagnostics();
            }

            // A stored settings version that differs from the running product version (e.g. first
            // run after an upgrade) waits up to 5000 ms for the service query, so the caller
            // starts with fresh service states. When the versions match it does not wait at all
            // and the query runs in the background.
            int timeout = _featureGateSettings.Version != _gateManagerConfig?.Version.ToString() ? 5000 : 0;
            QueryFeatureGateService(AsyncQueryFeatureGateService, timeout);
        }

        private void SaveFeatureStatesAndDumpDiagnostics(bool dumpDiagnosticsOnly = false)
        {
            if (_featureGateSettings == null)
            {
                Logging.FSLogError(LogGateManager.General, $"No Feature Gate Settings are loaded.");
                return;
            }

            var featureGates = new Dictionary<string, FeatureGateSetting>();
            var diagnosticsGateStates = new Dictionary<string, bool>();

            lock (_featureStates)
            {
                foreach (var kvp in _featureStates)
                {
                    var final = kvp.Value;

                    bool? serviceEnabled = final.ServiceEnabled;
                    bool? userEnabled = final.UserEnabled;
                    bool? isEnabledOverride = final.IsEnabledOverride;
                    var fgs = new FeatureGateSetting(userEnabled, serviceEnabled, isEnabledOverride);
                    // Gates with no user, service or enabled-override value are left out of the
                    // saved settings, which keeps only meaningful entries.
                    if (fgs.HasValues())
                    {
                        featureGates.Add(kvp.Key, fgs);
                    }

                    // Diagnostics list only enabled gates, each mapped to true. A disabled gate is
                    // simply absent.
                    if (final.IsEnabled)
                    {
                        diagnosticsGateStates.Add(kvp.Key, true);
                    }
                }
            }

            // Retain settings for entries not present in the configurations
            if (!dumpDiagnosticsOnly)
            {
                foreach (var featureGateSetting in _featureGateSettings.FeatureGates)
                {
                    if (!_featureStates.ContainsKey(featureGateSetting.Key))
                    {
                        featureGates.Add(featureGateSetting.Key, featureGateSetting.Value);
                    }
                }

                // The settings are stamped with the current version. On the next load the versions
                // then match, so startup does not wait for the service.
                var featureGateSettings = new FeatureGateSettings(_gateManagerConfig?.Version, featureGates);

                FeatureGateSettingsFactory.Instance.Save(_gateManagerConfig?.Product, _gateManagerConfig?.Version, featureGateSettings);
            }

            if (DumpFeatureGatesDiagnostics)
            {
                FeatureGatesDiagnostics.Instance.Dump(_gateManagerConfig?.Product, _gateManagerConfig?.Version, _gateManagerConfig?.IsOnline, diagnosticsGateStates);
            }
        }

        private void QueryFeatureGateService(bool async, int timeout)
        {
            if (async)
            {
                if (_gateManagerConfig?.IsOnline ?? false)
                {
                    _taskQueryFeatureGateService = Task.Run(() =>
                    {
                        Logging.FSLogInformation(LogGateManager.General, "Online mode - begin querying feature flag service. Product = {0}, Version={1}", _gateManagerConfig?.Product, _gateManagerConfig?.Version.ToString());

                        bool serviceEnabledChanged = UpdateFeaturesServiceEnabled();

                        Logging.FSLogInformation(LogGateManager.General, "Online mode - query feature flag service has succeeded. Product={0}, Version={1}", _gateManagerConfig?.Product, _gateManagerConfig?.Version.ToString());

                        // Save states only if something changed; always dump diagnostics.
                        SaveFeatureStatesAndDumpDiagnostics(!serviceEnabledChanged);

                        var complexFeatureGates = GetComplexFeatureGatesCopy(false, false);
                        _taskTelemetry = GateManagerTelemetry.Instance.SendTelemetryAsync(GateManagerTelemetryReasons.Initialization, _gateManagerConfig, complexFeatureGates);
                    });

                    // A timeout of -1 means wait without limit and 0 means no wait. Any other
                    // negative value skips the wait, because Task.Wait would throw on it.
                    if (timeout > 0 || timeout == -1)
                    {
                        if (!_taskQueryFeatureGateService.Wait(timeout))
                        {
                            Logging.FSLogInformation(LogGateManager.General, "Online mode - stop waiting for the query of feature flag service which will continue in the background. Product={0}, Version={1}", _gateManagerConfig?.Product, _gateManagerConfig?.Version.ToString());
                        }
                    }
                }
                else
                {
                    Logging.FSLogInformation(LogGateManager.General, "Offline mode - do not query feature flag service. Product={0}, Version={1}", _gateManagerConfig?.Product, _gateManagerConfig?.Version.ToString());

                    // Dump diagnostics
                    SaveFeatureStatesAndDumpDiagnostics(true);
                    var complexFeatureGates = GetComplexFeatureGatesCopy(false, false);
                    _taskTelemetry = GateManagerTelemetry.Instance.SendTelemetryAsync(GateManagerTelemetryReasons.Initialization, _gateManagerConfig, complexFeatureGates);
                }
            }
            else
            {
                if (UpdateFeaturesServiceEnabled())
                {
                    // Save states only if something changed.
                    SaveFeatureStatesAndDumpDiagnostics();
                }
            }
        }

        private bool UpdateFeaturesServiceEnabled()
        {
            if (_gateManagerConfig == null)
            {
                Logging.FSLogError(LogGateManager.General, $"Gate Manager config is null.");
                return false;
            }

            if (!_gateManagerConfig.IsOnline)
            {
                Logging.FSLog(LogGateManager.General, $"Gate Manager is not online.");
                return false;
            }

            List<FeatureGate> featureGates = _gateManagerConfig.FeatureGates;

            if (featureGates == null)
            {
                Logging.FSLogError(LogGateManager.General, $"Gate Manager config Feature Gates are not set.");
                return false;
            }

            var featureServiceStates = new Dictionary<string, FeatureFlagStates>();

            lock (_serviceLock)
            {
                // The service is created lazily, under _serviceLock, on the first online update.
                // It is registered for live flag changes only once, because later calls see it
                // non-null.
                if (_featureFlagService == null)
                {
                    // Initialize Launch Darkly service
                    _featureFlagService = FeatureFlagServiceFactory.Instance.CreateFeatureFlagServiceInstance(_gateManagerConfig.Product, _gateManagerConfig.Version);
                    _featureFlagService.Initialize(_gateManagerConfig.Product, _gateManagerConfig.Version);
                    _featureFlagService.FeatureStateChanged += OnServiceFeatureFlagChanged;
                }

                foreach (var featureGate in featureGates)
                {
                    FeatureFlagStates featureFlagState = _featureFlagService.GetFeatureFlagState(featureGate.FeatureId);
                    featureServiceStates.Add(featureGate.FeatureId, featureFlagState);
                }
            }

            bool changed = false;

            // Service states are collected under _serviceLock but applied outside it, so gate
            // updates and change events do not hold the service lock.
            foreach (var kvp in featureServiceStates)
            {
                var featureId = kvp.Key;
                var featureFlagStates = kvp.Value;

                bool? featureIsEnabled = null;

                switch (featureFlagStates)
                {
                    // When the connection fails, the cached service value is kept. continue skips
                    // the update, so the gate state is not touched.
                    case FeatureFlagStates.NotAbleToDetermine:
                        Logging.FSLogWarning(LogGateManager.General, "Connection has failed. Keeping cached settings for feature - {0}", featureId);
                        continue;
                    // A flag the service does not define clears the cached service value (null),
                    // so the gate falls back to user or default logic.
                    case FeatureFlagStates.NotDefined:
                        Logging.FSLog(LogGateManager.General, "feature flag is not defined, clear the cache - {0}", featureId);
                        featureIsEnabled = null;
                        break;
                    case FeatureFlagStates.On:
                        Logging.FSLog(LogGateManager.General, "feature flag is on - {0}", featureId);
                        featureIsEnabled = true;
                        break;
                    case FeatureFlagStates.Off:
                        Logging.FSLog(LogGateManager.General, "feature flag is off - {0}", featureId);
                        featureIsEnabled = false;
                        break;
                }

                if (UpdateFeatureServiceEnabled(featureId, featureIsEnabled))
                {
                    changed = true;
                }
            }

            return changed;
        }

        private bool UpdateFeatureServiceEnabled(string featureId, bool? serviceEnabled)
        {
            ComplexFeatureGate complexFeatureGate = GetComplexFeatureGate(featureId);
            if (complexFeatureGate == null)
            {
                Logging.FSLogError(LogGateManager.General, "Complex Feature Gate not found. Feature ID = {0}", featureId);
                return false;
            }

            LogComplexFeatureGate("UpdateFeatureServiceEnabled", complexFeatureGate);

            // When the service value is unchanged, this returns false, so callers skip saving.
            if (complexFeatureGate.ServiceEnabled == serviceEnabled)
            {
                Logging.FSLog(LogGateManager.General, "Service enabled is not changed. Feature ID = {0}", featureId);
                return false;
            }
            
            bool prevEnabled = complexFeatureGate.IsEnabled;
            complexFeatureGate.ServiceEnabled = serviceEnabled;

            // Reset UserEnabled for beta/production features when GateManagerStates suggests otherwise
            if (complexFeatureGate.IsBetaFeature)
            {
                // Is Beta Suppressed
                if (_betaFeaturesUserSuppressed == true)
                {
                    complexFeatureGate.UserEnabled = false; // Don't leave UserOverridde set to true
                }
                // Beta Suppressed
            }
            else
            {
                // Is Production Suppressed
                if (_productionFeaturesUserSuppressed == true)
                {
                    complexFeatureGate.UserEnabled = false; // Don't leave UserOverridde set to true
                }
                // Production Suppressed
            }

            InvokeComplexFeatureStateChangedEventAsync(complexFeatureGate);

            // Returns true even when the effective state is the same, because the stored service
            // value changed and must be saved.
            if (complexFeatureGate.IsEnabled == prevEnabled)
            {
                Logging.FSLog(LogGateManager.General, "Feature enabled is not changed, returning. Feature ID = {0}", featureId);
                return true;
            }

            // Apply feature gate logic to see if enabled state has changed - only notify when feature gate state has been queried since service state connection has been established
            if (!complexFeatureGate.IsFeatureStateQueried)
            {
                Logging.FSLog(LogGateManager.General, "Feature state is not queried, returning. Feature ID = {0}", featureId);

                return true;
            }

            // The gate's effective state flipped, so the new value is !prevEnabled.
            InvokeFeatureStateChangedCallback(complexFeatureGate.FeatureId, !prevEnabled);

            return true;
        }

        private void LogComplexFeatureGate(string context, ComplexFeatureGate complexFeatureGate)
        {
            string message = string.Format("{0} - id={1}, enabled={2}/{3}, user={4}, service={5}, default={6}",
                context,
                complexFeatureGate.FeatureId,
                complexFeatureGate.IsEnabled,
                complexFeatureGate.IsEnabledRealTime,
                complexFeatureGate.UserEnabled,
                complexFeatureGate.ServiceEnabled,
                complexFeatureGate.DefaultEnabled);

            Logging.FSLog(LogGateManager.General, message);
        }

        /// <summary>
        /// Called for live service changes on the service's own thread. Saves only when the service
        /// value changed.
        /// </summary>
        private void OnServiceFeatureFlagChanged(object sender, FeatureStateChangedEventArgs e)
        {
            if (UpdateFeatureServiceEnabled(e.FeatureId, e.IsEnabled))
            {
                // Save states only if something changed.
                SaveFeatureStatesAndDumpDiagnostics();
            }
        }

        /// <summary>
        /// Listeners are snapshotted by GetCallbacks, so registering or unregistering during
        /// dispatch is safe. One listener throwing is logged and does not stop the others.
        /// </summary>
        private void InvokeFeatureStateChangedCallback(string featureId, bool isEnabled)
        {
            foreach (var gateManagerCallback in GetCallbacks())
            {
                try
                {
                    gateManagerCallback.OnFeatureStateChanged(featureId, isEnabled);
                }
                catch (Exception e)
                {
                    Logging.FSLogError(LogGateManager.General, e.Message, e.ToString());
                }
            }
        }

        private void InvokeComplexFeatureStateChangedEventAsync(ComplexFeatureGate complexFeatureGate)
        {
            // The event runs on the thread pool with a clone, so handlers never block the caller
            // and cannot change the live gate.
            Task.Run(() =>
            {
                ComplexFeatureGateStateChanged?.Invoke(complexFeatureGate.Clone());
            });
        }

        #endregion Feature States

        internal void RequestRestart()
        {
            foreach (var gateManagerCallback in GetCallbacks())
            {
                try
                {
                    gateManagerCallback.Restart();
                }
                catch (Exception e)
                {
                    Logging.FSLogError(LogGateManager.General, e.Message, e.ToString());
                }
            }
        }

        private void InvokeUIStateChangedEventAsync(UIType uiType, IntPtr hWnd, bool visible)
        {
            Task.Run(() =>
            {
                foreach (var gateManagerCallback in GetCallbacks())
                {
                    try
                    {
                        gateManagerCallback.OnUIStateChanged(uiType, hWnd, visible);
                    }
                    catch (Exception e)
                    {
                        Logging.FSLogError(LogGateManager.General, e.Message, e.ToString());
                    }
                }
            });
        }

    }
}
