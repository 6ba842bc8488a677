/*
 * Runs the gate manager online against files in the temporary folder. The definitions file gives
 * each product the mobile key "mob-<product>", the flags file, keyed by mobile key, holds the
 * values the feature flag service reports, and the telemetry file collects submitted data points.
 * Tests rewrite the flags file to change service values while an instance runs, then poll with
 * WaitUntil until the change has arrived, because the updates arrive asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Client;
using Xunit;
using static GateManagerManaged.Tests.TestEnvironment;

namespace GateManagerManaged.Tests
{
    /// <summary>
    /// The online jobs, through LaunchDarklyCommunicator and the stand-ins pointed at temporary files.
    /// </summary>
    public class OnlineTests
    {
        private static readonly GateManagerFactory Factory = GateManagerFactory.Instance;

        [Fact]
        public void Start_TakesServiceValuesAndKeepsTheCachedOnesWhenTheServiceFails()
        {
            // The stored version differs from 1.0, so the start waits for the service.
            WriteSettings("OnlineStart", """{"ProductVersion":"0.9","FeatureGates":{"Cleared":{"ServiceEnabled":true}}}""");
            WriteSettings("Unreachable", """{"ProductVersion":"0.9","FeatureGates":{"Cached":{"ServiceEnabled":true}}}""");
            WriteFlags("""{"mob-OnlineStart":{"On":true,"Off":false}}""");

            var gateManager = Create("OnlineStart", true, Gate("On"), Gate("Off", FeatureStyles.DefaultEnabled), Gate("Cleared"));
            // The service's values win over the defaults: On is on though off by default, and Off
            // is off though enabled by default. Cleared was cached as on but is missing from the
            // service, so it reads off.
            Assert.True(gateManager.IsFeatureEnabledExternal("On"));
            Assert.False(gateManager.IsFeatureEnabledExternal("Off"));
            Assert.False(gateManager.IsFeatureEnabledExternal("Cleared"));
            Factory.ReleaseInstance(gateManager);

            // No flags for its mobile key: the client is not ready.
            gateManager = Create("Unreachable", true, Gate("Cached"));
            // When the client is not ready, the cached service value from the settings file still
            // decides.
            Assert.True(gateManager.IsFeatureEnabledExternal("Cached"));
            Factory.ReleaseInstance(gateManager);
        }

        [Fact]
        public void LiveChanges_UpdateAndSaveGatesAndCallBackForRealTimeGates()
        {
            WriteFlags("""{"mob-LiveChanges":{"RealTime":true,"Fixed":false,"Beta":true}}""");
            var gateManager = Create("LiveChanges", true, Gate("RealTime", FeatureStyles.UseRealTimeState | FeatureStyles.DefaultEnabled), Gate("Fixed"),
                Gate("Beta", FeatureStyles.UseRealTimeState | FeatureStyles.BetaFeature | FeatureStyles.DefaultEnabled));
            var callback = new RecordingCallback();
            gateManager.RegisterCallback(callback);
            Assert.True(gateManager.IsFeatureEnabledExternal("RealTime"));
            Assert.False(gateManager.IsFeatureEnabledExternal("Fixed"));

            // A listener that waits for another thread's query is answered when the user's choices are reset.
            Assert.True(gateManager.IsFeatureEnabledExternal("Beta"));
            // The user turns Beta off so that clearing the overrides below brings about a change
            // back to on.
            gateManager.OverrideFeatureGate("Beta", false);
            bool answered = false;
            gateManager.RegisterCallback(new RecordingCallback
            {
                OnChange = featureId => answered = Task.Run(() => gateManager.IsFeatureEnabledExternal(featureId)).Wait(5000)
            });
            gateManager.ClearFeatureGatesOverride();
            Assert.True(answered);
            Assert.Equal(("Beta", true), callback.Changes.Last());

            WriteFlags("""{"mob-LiveChanges":{"RealTime":false,"Fixed":true}}""");
            WaitUntil(() => callback.Changes.Contains(("RealTime", false)));
            WaitUntil(() => LoadSettings("LiveChanges").FeatureGates.GetValueOrDefault("Fixed")?.ServiceEnabled == true);
            // The new service value for Fixed has been saved, but the gate keeps the state it was
            // queried with earlier.
            Assert.False(gateManager.IsFeatureEnabledExternal("Fixed"));

            // A flag removed from the service clears the service value, so the default decides.
            WriteFlags("""{"mob-LiveChanges":{"Fixed":true}}""");
            WaitUntil(() => callback.Changes.Contains(("RealTime", true)));
            // Fixed is not a real-time gate, so its service changes never reached a listener.
            Assert.DoesNotContain(callback.Changes, change => change.FeatureId == "Fixed");
            Factory.ReleaseInstance(gateManager);
        }

        [Fact]
        public void SecondClient_IsAnIsolatedCopyWhenTheHostAlreadyHasOne()
        {
            // The host's own client is created first, with a zero wait so that Init returns
            // without waiting for a connection.
            using var hostClient = LdClient.Init("mob-Host", User.WithKey("host"), TimeSpan.Zero);
            WriteFlags("""{"mob-Isolated":{"RealTime":true}}""");

            var gateManager = Create("Isolated", true, Gate("RealTime", FeatureStyles.UseRealTimeState));
            var callback = new RecordingCallback();
            gateManager.RegisterCallback(callback);
            Assert.True(gateManager.IsFeatureEnabledExternal("RealTime"));

            WriteFlags("""{"mob-Isolated":{"RealTime":false}}""");
            WaitUntil(() => callback.Changes.Contains(("RealTime", false)));
            Factory.ReleaseInstance(gateManager);
            // Releasing the gate manager leaves the host's client as the shared instance.
            Assert.Same(hostClient, LdClient.Instance);
        }

        [Fact]
        public void Telemetry_SubmitsOneStartupDataPointPerGate()
        {
            var gateManager = Create("Fusion", true, Gate("A", FeatureStyles.DefaultEnabled), Gate("B", FeatureStyles.BetaFeature));
            // One data point per declared gate arrives in the telemetry file asynchronously.
            WaitUntil(() => DataPoints("Fusion").Length == 2);
            Factory.ReleaseInstance(gateManager);

            var dataPoints = DataPoints("Fusion");
            Assert.All(dataPoints, dataPoint => Assert.Equal("Startup", (string?)dataPoint["Reason"]));
            Assert.Equal(new[] { "A", "B" }, dataPoints.Select(dataPoint => (string?)dataPoint["FeatureId"]).Order());
            // Attribute values are strings, so the enabled state of the default-enabled gate is
            // recorded as "True".
            Assert.Equal("True", (string?)dataPoints.Single(dataPoint => (string?)dataPoint["FeatureId"] == "A")["IsEnabled"]);
        }

        [Fact]
        public async Task Telemetry_SendsNothingOfflineOrForAnUnmappedProduct()
        {
            var gates = new Dictionary<string, ComplexFeatureGate> { ["A"] = new ComplexFeatureGate(Gate("A"), null, null, null) };
            // The first call is offline; the second is online but with a lower-case product name
            // that is expected to map to no telemetry product.
            await GateManagerTelemetry.Instance.SendTelemetryAsync(GateManagerTelemetryReasons.Initialization, new GateManagerConfig("ZoomText", ProductVersion, false, new()), gates);
            await GateManagerTelemetry.Instance.SendTelemetryAsync(GateManagerTelemetryReasons.Initialization, new GateManagerConfig("zoomtext", ProductVersion, true, new()), gates);

            Assert.Empty(DataPoints("ZoomText"));
            Assert.Empty(DataPoints("zoomtext"));
        }

        [Fact]
        public void AllowSendFeedback_IsTheGateOfTheGateManagersOwnProduct()
        {
            using (var offline = new GateManagerFeatureGates(isOnline: false))
            {
                Assert.True(offline.AllowSendFeedback);
            }

            // Gives the gate manager's own product a definition so that its flags can be fetched.
            WriteDefinitions("GateManager");
            WriteFlags("""{"mob-GateManager":{"GateManager.AllowSendFeedback":false}}""");
            try
            {
                // The first online instance warms the gate in the background.
                var gateManager = Create("Warming", true);
                // The warmed service value is saved under the product name GateManager, where a
                // later instance can load it.
                WaitUntil(() => LoadSettings("GateManager").FeatureGates.GetValueOrDefault("GateManager.AllowSendFeedback")?.ServiceEnabled == false);
                Factory.ReleaseInstance(gateManager);

                using var online = new GateManagerFeatureGates(isOnline: true);
                Assert.False(online.AllowSendFeedback);
            }
            finally
            {
                WriteDefinitions();
            }
        }

        private static JsonNode[] DataPoints(string product)
        {
            // All tests share the telemetry file and it is never cleared, so each test uses its
            // own product name and filters on it; before the first submission the file may not
            // exist.
            if (!File.Exists(TelemetryFile))
            {
                return Array.Empty<JsonNode>();
            }

            return File.ReadAllLines(TelemetryFile).Select(line => JsonNode.Parse(line)!["Attributes"]!)
                .Where(attributes => (string?)attributes["Product"] == product).ToArray();
        }
    }
}
