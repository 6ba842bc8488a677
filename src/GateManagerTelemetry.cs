/*
 * Sends one usage data point per feature gate while the gate manager is online. SendTelemetryAsync
 * first drops calls that would send nothing: a null or offline config, no gates, a product name
 * GetTelemetryProduct does not map, or a reason GetTelemetryReasonString does not map. The sending
 * then runs on a thread-pool task. There a static lock serializes the initialize, submit and
 * uninitialize steps on the shared TelemetryClient, so concurrent calls do not interleave them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FSLogging;
using ManagedTelemetryClient;

namespace GateManagerManaged
{
    /// <summary>
    /// GateManagerTelemetry lets us add data to our new telemetry.
    /// </summary>
    internal class GateManagerTelemetry
    {
        private static readonly GateManagerTelemetry _instance = new GateManagerTelemetry();
        /// <summary>
        /// Shared by all calls and held for the whole initialize, submit and uninitialize sequence
        /// in SendTelemetryAsync.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Instance
        /// </summary>
        public static GateManagerTelemetry Instance => _instance;

        /// <summary>
        /// Empty, private constructor. This is a singleton class.
        /// </summary>
        private GateManagerTelemetry() { }

        /// <summary>
        /// SendTelemetry sends telemetry data (usage data) to the server.
        /// </summary>
        public async Task SendTelemetryAsync(GateManagerTelemetryReasons reason, GateManagerConfig gateManagerConfig,
            IReadOnlyDictionary<string, ComplexFeatureGate> featureGates)
        {
            // Is gate manager online
            if (gateManagerConfig == null || !gateManagerConfig.IsOnline)
            {
                // A null or offline config ends the call before any telemetry client work starts.
                return;
            }

            // Check
            if (featureGates == null || featureGates.Count <= 0)
            {
                // A null or empty gate collection would give no data points, so the client is
                // never initialized for it.
                return;
            }

            // Check
            var telemetryProduct = GetTelemetryProduct(gateManagerConfig);
            // Only the product names handled in GetTelemetryProduct can be reported. Any other
            // name, including a different casing such as "jaws", maps to UndefinedProduct and ends
            // the call here.
            if (telemetryProduct == TelemetryProduct.Product.UndefinedProduct)
            {
                return;
            }

            // Check
            var reasonString = GetTelemetryReasonString(reason);
            // An empty string marks a reason with no telemetry name, so such reasons are skipped
            // without logging.
            if (string.IsNullOrWhiteSpace(reasonString))
            {
                return;
            }

            // Submit the data points on a background task
            await Task.Run(() =>
            {
                // Lock
                lock (_lock)
                {
                    // Initialize telemetry
                    var telemetryClient = TelemetryClient.Instance;
                    // A negative result means initialization failed. It is logged in hexadecimal
                    // and the task returns early, which also skips Uninitialize.
                    int cl = telemetryClient.Initialize(telemetryProduct, false);
                    if (cl < 0)
                    {
                        Logging.FSLogError(LogGateManager.General, "Telemetry was not initialized {0}.", cl.ToString("X"));
                        return;
                    }

                    // For each
                    foreach (var pair in featureGates)
                    {
                        // Telemetry attribute
                        var featureGate = pair.Value;
                        // Every data point repeats the reason, product, version and locale from
                        // the config, then adds this gate's own values converted with ToString.
                        var telemetryAttributes = new List<TelemetryAttribute>
                        {
                            new TelemetryAttribute("Reason", reasonString),
                            new TelemetryAttribute("Product", gateManagerConfig.Product),
                            new TelemetryAttribute("Version", gateManagerConfig.Version.ToString()),
                            new TelemetryAttribute("Locale", gateManagerConfig.Locale.ToString()),
                            new TelemetryAttribute("FeatureId", featureGate.FeatureId),
                            new TelemetryAttribute("IsBetaFeature", featureGate.IsBetaFeature.ToString()),
                            new TelemetryAttribute("DefaultEnabled", featureGate.DefaultEnabled.ToString()),
                            new TelemetryAttribute("IsEnabled", featureGate.IsEnabledRealTime.ToString())
                        };

                        // Send telemetry data point
                        TelemetryDataPoint.Submit("FeatureGate", telemetryAttributes);
                    }

                    // Uninitialize the telemetry client
                    telemetryClient.Uninitialize();
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// GetTelemetryProduct
        /// </summary>
        private TelemetryProduct.Product GetTelemetryProduct(GateManagerConfig gateManagerConfig)
        {
            // Matching is exact and case-sensitive, and a null Product also falls to the default
            // case.
            switch (gateManagerConfig.Product)
            {
                case "ZoomText":
                    return TelemetryProduct.Product.ZoomTextProduct;
                case "JAWS":
                    return TelemetryProduct.Product.JAWSProduct;
                case "Fusion":
                    return TelemetryProduct.Product.FusionProduct;
                default:
                    return TelemetryProduct.Product.UndefinedProduct;
            }
        }

        /// <summary>
        /// GetTelemetryReasonString converts the specific enum to a string that the TelemetryClient is expecting.
        /// </summary>
        private string GetTelemetryReasonString(GateManagerTelemetryReasons reason)
        {
            // Only these two reasons have a telemetry name. Every other value yields an empty
            // string, which makes SendTelemetryAsync return without sending.
            switch (reason)
            {
                case GateManagerTelemetryReasons.Initialization:
                    return "Startup";
                case GateManagerTelemetryReasons.BetaFeaturesStateChanged:
                    return "EAPDialog";
                default:
                    return string.Empty;
            }
        }
    }
}
