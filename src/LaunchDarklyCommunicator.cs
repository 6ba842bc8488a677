/*
 * Connects the gate manager to LaunchDarkly and answers feature flag queries for a product and
 * version. Initialize looks up a mobile key through the service definitions client and builds a
 * user keyed by a hash of the user and machine names. It then either initializes the process-wide
 * LdClient singleton or, when that singleton already exists, loads a second copy of the
 * LaunchDarkly assembly into a collectible load context and creates a separate client through
 * reflection. The _ldClient field records which client is in use: when it is null, queries and
 * Destroy go to LdClient.Instance, otherwise to the reflected client. Initialize must succeed
 * before GetAllFeatureGates or GetFeatureFlagState return data, and Destroy disposes the client
 * and resets _initialized so Initialize can run again.
 */
using FSLogging;
using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Client;
using LaunchDarkly.Sdk.Client.Interfaces;
using LaunchDarkly.Sdk.Client.Integrations;
using ServiceDefinitions;
using ServiceDefinitionsClient;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using static FSLogging.Logging;

namespace GateManagerManaged
{
    internal partial class LaunchDarklyCommunicator : IFeatureFlagService
    {
        private readonly Dictionary<string, ComplexFeatureGate> _featureStates = new Dictionary<string, ComplexFeatureGate>();

        // In case of a recovery from a non-init state, the LDClient must be initialized in a synchronized manner
        private static readonly object _syncLdClientInit = new object();
        /// <summary>
        /// Holds the collectible context while a client created from it is alive; Destroy unloads
        /// it and clears it.
        /// </summary>
        private AssemblyLoader _assemblyLoader = null;

        /// <summary>
        /// Set only when a client was created from the copied assembly, and typed dynamic because
        /// its type comes from that copy rather than the LdClient compiled against here. While it
        /// is null, the shared LdClient.Instance serves every call.
        /// </summary>
        private dynamic _ldClient = null;
        /// <summary>
        /// Set only at the end of a fully successful Initialize and cleared first thing in Destroy;
        /// every public method checks it.
        /// </summary>
        private bool _initialized = false;

        public event EventHandler<FeatureStateChangedEventArgs> FeatureStateChanged;

        #region Public Methods

        /// <summary>
        /// Returns early on a repeat call or when the product, version or mobile key is missing;
        /// each early return leaves _initialized false, so a later call can retry.
        /// </summary>
        public void Initialize(string product, Version version)
        {
            if (_initialized)
            {
                FSLog(LogGateManager.General, "Communicator already initialized, returning.");
                return;
            }

            if (String.IsNullOrWhiteSpace(product))
            {
                FSLogError(LogGateManager.General, "Product name is not set.");
                return;
            }

            if (version is null)
            {
                FSLogError(LogGateManager.General, "Version is not set.");
                return;
            }

            string mobileKey = GetMobileKey(product, version);
            if (string.IsNullOrWhiteSpace(mobileKey))
            {
                return;
            }

            // The user key is a stable hash, so the same OS user on the same machine is the same
            // LaunchDarkly user across runs.
            var ldUser = User.WithKey(GetUserKey());

            // Starts true and is cleared only by the thread that actually creates the singleton,
            // so every other path falls through to the separate-client branch below.
            bool ldInstanceExists = true;
            // Double-checked under a static lock because LdClient.Instance is shared by the whole
            // process and two communicators may start at once.
            if (LdClient.Instance == null)
            {
                lock (_syncLdClientInit)
                {
                    if (LdClient.Instance == null)
                    {
                        ldInstanceExists = false;
                        // IMPORTANT: do not perform an "Init" operation against a Client that was already initialized when running in a mode other than ClientSdk,"LaunchDarkly.Sdk.LaunchDarklyException: client app is creating multiple instances.  use LdClient.Instance to see the current instance."
                        LdClient.Init(mobileKey, ldUser, TimeSpan.FromSeconds(10));
                        // Flag changes on the singleton go to OnServiceFeatureFlagChanged; the
                        // branch below wires the same handler by reflection for the private
                        // client.
                        if (LdClient.Instance?.FlagTracker != null)
                        {
                            LdClient.Instance.FlagTracker.FlagValueChanged += OnServiceFeatureFlagChanged;
                        }
                    }
                }
            }

            // The singleton already exists here, so instead of calling Init on it again, a private
            // client is created from a fresh copy of the LaunchDarkly assembly.
            if (ldInstanceExists)
            {
                string clientType = typeof(LdClient).FullName;
                if (String.IsNullOrWhiteSpace(clientType))
                {
                    FSLogError(LogGateManager.General, "Client type name is not set.");
                    return;
                }

                // Load a new assembly instant for LaunchDarkly client.
                _assemblyLoader = new AssemblyLoader();
                
                // Loads the same file that LdClient came from, giving a distinct copy of its types
                // inside the new context.
                Assembly clientAssembly = _assemblyLoader.LoadFromAssemblyPath(typeof(LdClient).Assembly.Location);
                
                if (clientAssembly is null)
                {
                    FSLogError(LogGateManager.General, "Failed to load LaunchDarkly client assembly.");
                    return;
                }

                Type ServiceType = clientAssembly.GetType(clientType);
                if (ServiceType is null)
                {
                    FSLogError(LogGateManager.General, "Failed to find LaunchDarkly client type.");
                    return;
                }

                // The delegate is used only to read Init's name and parameter types, so GetMethod
                // on the copied type selects the same overload.
                Func<string, User, TimeSpan, LdClient> func = LdClient.Init;
                
                List<Type> argumentTypes = new List<Type>();
                foreach (var parameterInfo in func.Method.GetParameters())
                {
                    argumentTypes.Add(parameterInfo.ParameterType);
                }

                MethodInfo serviceMethodInfo = ServiceType.GetMethod(func.Method.Name, argumentTypes.ToArray());
                // Static Init is invoked with a null target; if the method is not found, _ldClient
                // stays null and the call stops below with _initialized still false.
                _ldClient = serviceMethodInfo?.Invoke(null, new object[] { mobileKey, ldUser, TimeSpan.FromSeconds(10) });
                if (_ldClient == null)
                {
                    FSLogError(LogGateManager.General, "Failed to initialize LaunchDarkly client.");
                    return;
                }

                var eventInfo = _ldClient.FlagTracker.GetType().GetEvent("FlagValueChanged");

                // The change handler is generic. Its open definition is closed below over the
                // FlagValueChangeEvent type from the copied assembly, because the copied tracker's
                // event expects that type, not the one compiled against here.
                MethodInfo typeEh = ((EventHandler<FlagValueChangeEvent>)this.OnServiceFeatureFlagChanged).GetMethodInfo().GetGenericMethodDefinition();
                var closedType = typeof(FlagValueChangeEvent).FullName;
                if (!String.IsNullOrEmpty(closedType))
                {
                    Type eventArgs = clientAssembly.GetType(closedType);
                    if (eventArgs != null)
                    {
                        MethodInfo closedOnServiceFeatureFlagChangedMethodInfo = typeEh.MakeGenericMethod(eventArgs);

                        // The delegate is bound to this instance and typed to the event's own
                        // handler type before it is attached to the copied tracker.
                        Delegate handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, closedOnServiceFeatureFlagChangedMethodInfo);
                        eventInfo.AddEventHandler(_ldClient.FlagTracker, handler);
                    }
                }
            }

            _initialized = true;
        }

        /// <summary>
        /// Clears _initialized before disposing, so the other methods stop using the client even if
        /// disposal throws; exceptions from Dispose are swallowed.
        /// </summary>
        public void Destroy()
        {
            if (_initialized == false)
            {
                FSLog(LogGateManager.General, "Not initialized so there is nothing to clean up.");
                return;
            }

            _initialized = false;

            try
            {
                // Without a private client, the shared singleton is disposed and the method
                // returns before the unload step.
                if (_ldClient == null)
                {
                    LdClient.Instance?.Dispose();
                    return;
                }

                _ldClient?.Dispose();
                _ldClient = null;
            }
            catch { }

            // Unloading starts only after _ldClient is cleared, since live references into the
            // copied assembly keep it loaded.
            _assemblyLoader?.Unload();
            _assemblyLoader = null;
        }

        /// <summary>
        /// Returns null when not initialized or when the client yields no dictionary; otherwise
        /// maps each flag key to its value read through AsBool.
        /// </summary>
        internal Dictionary<string, bool> GetAllFeatureGates()
        {
            if (_initialized == false)
            {
                FSLogging.Logging.FSLog(LogGateManager.General, "LaunchDarklyCommunicator is not initializeed.");
                return null;
            }

            IDictionary<string, LdValue> flags = null;
            if (_ldClient != null)
            {
                flags = _ldClient.AllFlags();
            }
            else
            {
                flags = LdClient.Instance?.AllFlags();
            }

            if (flags is null)
            {
                FSLogError(LogGateManager.General, "Flag dictionary was not set.");
                return null;
            }

            Dictionary<string, bool> ret = new Dictionary<string, bool>();
            foreach (var state in flags)
            {
                ret.Add(state.Key, state.Value.AsBool);
            }
            return ret;
        }

        /// <summary>
        /// Evaluates with false as the default and uses IsDefaultValue to tell a fallback from a
        /// real answer. FlagNotFound gives NotDefined, any other fallback gives NotAbleToDetermine,
        /// and a real value gives On or Off. The private client is tried first, then the singleton.
        /// </summary>
        public FeatureFlagStates GetFeatureFlagState(string featureId)
        {
            if (_initialized == false)
            {
                FSLogging.Logging.FSLog(LogGateManager.General, "LaunchDarklyCommunicator is not initializeed.");
                return FeatureFlagStates.NotAbleToDetermine;
            }

            if (_ldClient != null)
            {
                // The result is dynamic here, so the checks below are resolved at run time against
                // the copied assembly's types.
                var evaluationDetail = _ldClient.BoolVariationDetail(featureId, false);
                if (evaluationDetail.IsDefaultValue)
                {
                    // Return if the lookup failed because the flag does not exist in environment
                    if (evaluationDetail.Reason.Kind == EvaluationReasonKind.Error && evaluationDetail.Reason.ErrorKind == EvaluationErrorKind.FlagNotFound)
                    {
                        FSLog(LogGateManager.General, "Feature flag in not defined in service.");
                        return FeatureFlagStates.NotDefined;
                    }

                    FSLog(LogGateManager.General, "Unable to determine feature flag value. Internet communication failure?");
                    return FeatureFlagStates.NotAbleToDetermine;
                }
                return evaluationDetail.Value == true ? FeatureFlagStates.On : FeatureFlagStates.Off;
            }

            if (LdClient.Instance != null)
            {
                EvaluationDetail<bool> evaluationDetail = LdClient.Instance.BoolVariationDetail(featureId, false);
                if (evaluationDetail.IsDefaultValue)
                {
                    // Return if the lookup failed because the flag does not exist in environment
                    if (evaluationDetail.Reason.Kind == EvaluationReasonKind.Error && evaluationDetail.Reason.ErrorKind == EvaluationErrorKind.FlagNotFound)
                    {
                        FSLog(LogGateManager.General, "Feature flag in not defined in service.");
                        return FeatureFlagStates.NotDefined;
                    }

                    FSLogWarning(LogGateManager.General, "Unable to determine feature flag value. Internet communication failure?");
                    return FeatureFlagStates.NotAbleToDetermine;
                }
                return evaluationDetail.Value ? FeatureFlagStates.On : FeatureFlagStates.Off;
            }

            FSLogError(LogGateManager.General, "LaunchDarkly client is not initialized");
            return FeatureFlagStates.NotAbleToDetermine;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Asks the production service definitions for the product and version and takes the first
        /// entry's key. Errors and empty results give null, while a blank key is returned as is and
        /// rejected by Initialize.
        /// </summary>
        private string GetMobileKey(string product, Version version)
        {
            var serviceDefinitionClient = ServiceDefinitionClient.CreateClient(ServiceDefinitionClient.Environment.Production);

            List<FeatureGatesService> fg;

            try
            {
                fg = serviceDefinitionClient.FeatureGatesServices(product, version);
            }
            catch (Exception e)
            {
                FSLogError(LogGateManager.General, e);
                return null;
            }

            if (fg == null || fg.Count <= 0)
            {
                FSLogWarning(LogGateManager.General, "Unable to find Mobile Key.");
                return null;
            }

            string mobileKey = fg[0].MobileKey;

            if (String.IsNullOrWhiteSpace(mobileKey))
            {
                FSLogWarning(LogGateManager.General, "mobile key is null or empty");
            }
            else
            {
                FSLogInformation(LogGateManager.General, $"Mobile key for {product} {version} found ({fg[0].ServiceName})");
            }

            return mobileKey;
        }

        /// <summary>
        /// Builds a 32-character lowercase hex string from the MD5 of the user name followed by the
        /// machine name; for example, a hash byte of 10 becomes "0a".
        /// </summary>
        private static string GetUserKey()
        {
            StringBuilder sb = new StringBuilder();

            // just in case
            string machine = "{0DF77C54-36E2-4DA4-984B-68FBE27019DA}";
            // If the machine name cannot be read, the fixed fallback string above takes its place,
            // so a key is still produced.
            try
            {
                machine = Environment.MachineName;
            }
            catch { }

            byte[] data = System.Security.Cryptography.MD5.Create().ComputeHash(new UTF8Encoding().GetBytes(Environment.UserName + machine));
            foreach (byte t in data)
            {
                sb.Append(t.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collectible, so Destroy can unload the copied LaunchDarkly assembly.
        /// </summary>
        private class AssemblyLoader : AssemblyLoadContext
        {
            public AssemblyLoader() : base(isCollectible: true)
            {
            }

            /// <summary>
            /// Dependencies of the copied assembly resolve by simple name to assemblies already
            /// loaded in the app domain, so arguments built here, such as the user passed to Init,
            /// match what the copy expects; only unmatched names go to the base lookup.
            /// </summary>
            protected override Assembly Load(AssemblyName assemblyName)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == assemblyName.Name)
                    {
                        return assembly;
                    }
                }

                return base.Load(assemblyName);
            }
        }

        #endregion
    }
}
