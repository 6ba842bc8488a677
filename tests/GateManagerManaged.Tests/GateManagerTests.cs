/*
 * Drives the offline gate manager the way a host would, through the shared GateManagerFactory. It
 * covers sharing and releasing instances, the state a gate keeps once queried, saving settings per
 * product and loading them on the next start, callbacks, configuration updates and the diagnostics
 * dump. Every test releases what it creates so that a shared instance doesn't carry over into a
 * later test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using static GateManagerManaged.Tests.TestEnvironment;

namespace GateManagerManaged.Tests
{
    /// <summary>
    /// The offline jobs, through GateManagerFactory and GateManager as a host uses them.
    /// </summary>
    public class GateManagerTests
    {
        /// <summary>
        /// One factory serves every test, so an instance left unreleased could be handed back to a
        /// later test that uses the same product name.
        /// </summary>
        private static readonly GateManagerFactory Factory = GateManagerFactory.Instance;

        [Fact]
        public void CreateInstance_RefusesBadConfigsAndSharesOneInstanceUntilTheLastRelease()
        {
            // A null config, a blank product name and a null version each give null instead of an
            // instance.
            Assert.Null(Factory.CreateInstance(null!));
            Assert.Null(Factory.CreateInstance(Config(" ", false)));
            Assert.Null(Factory.CreateInstance(new GateManagerConfig("NoVersion", null!, false, new())));

            var first = Create("Shared", false, Gate("A", FeatureStyles.DefaultEnabled));
            // This name differs from the first only in case, yet the same instance comes back, now
            // holding two references.
            var second = Create("shared", false, Gate("A", FeatureStyles.DefaultEnabled));
            Assert.Same(first, second);

            Assert.True(Factory.ReleaseInstance(second));
            Assert.True(first.IsFeatureEnabledExternal("A"));

            Assert.True(Factory.ReleaseInstance(first));
            // After the last release the old instance reports even a default-enabled gate as off,
            // and the next create builds a new instance.
            Assert.False(first.IsFeatureEnabledExternal("A"));
            var third = Create("Shared", false);
            Assert.NotSame(first, third);
            Factory.ReleaseInstance(third);
        }

        [Fact]
        public void IsFeatureEnabledExternal_KeepsTheFirstQueriedStateUnlessRealTime()
        {
            // The stored settings force the gate Forced on through IsEnabled, and their version
            // matches ProductVersion 1.0.
            WriteSettings("AskFeature", """{"Version":"1.0","FeatureGates":{"Forced":{"IsEnabled":true}}}""");
            var gateManager = Create("AskFeature", false, Gate("Default", FeatureStyles.DefaultEnabled), Gate("Forced"),
                Gate("Fixed"), Gate("RealTime", FeatureStyles.UseRealTimeState));

            Assert.True(gateManager.IsFeatureEnabledExternal("Default"));
            Assert.True(gateManager.IsFeatureEnabledExternal("Forced"));
            Assert.False(gateManager.IsFeatureEnabledExternal("Unknown"));
            Assert.False(gateManager.IsFeatureEnabledExternal("Fixed"));
            Assert.False(gateManager.IsFeatureEnabledExternal("RealTime"));
            Assert.False(gateManager.IsRestartRequired);

            gateManager.OverrideFeatureGate("Fixed", true);
            gateManager.OverrideFeatureGate("RealTime", true);

            // Fixed was queried as off before the override, so it keeps answering off until a
            // restart, which IsRestartRequired now reports; the real-time gate takes the new value
            // at once.
            Assert.False(gateManager.IsFeatureEnabledExternal("Fixed"));
            Assert.True(gateManager.IsFeatureEnabledExternal("RealTime"));
            Assert.True(gateManager.IsRestartRequired);
            Factory.ReleaseInstance(gateManager);
        }

        [Fact]
        public void States_AreSavedPerProductAndLoadedOnTheNextStart()
        {
            WriteSettings("KeepStates", """{"Version":"0.9","FeatureGates":{"Removed":{"UserEnabled":true}}}""");
            var gateManager = Create("KeepStates", false, Gate("A"));
            gateManager.OverrideFeatureGate("A", true);
            // By the time the instance is released, the override has been written to the product's
            // settings file.
            Factory.ReleaseInstance(gateManager);

            var saved = LoadSettings("KeepStates");
            // XDG_DATA_HOME points the local application data folder at the temporary folder, so
            // the file is expected under it.
            Assert.True(File.Exists(Path.Combine(Folder, "NordaVo", "GateManager", "1", "KeepStates.json")));
            // Saving rewrites the stored version to the current one and keeps the choice for the
            // undeclared gate instead of dropping it.
            Assert.Equal("1.0", saved.Version);
            Assert.True(saved.FeatureGates["A"].UserEnabled);
            Assert.True(saved.FeatureGates["Removed"].UserEnabled);

            gateManager = Create("KeepStates", false, Gate("A"));
            Assert.True(gateManager.IsFeatureEnabledExternal("A"));
            Factory.ReleaseInstance(gateManager);
        }

        [Fact]
        public void Callbacks_ReachEveryRegisteredListenerEvenWhenOneThrows()
        {
            var gateManager = Create("Callbacks", false, Gate("RealTime", FeatureStyles.UseRealTimeState));
            var throwing = new RecordingCallback { Throws = true };
            var listening = new RecordingCallback();
            var unregistered = new RecordingCallback();

            Assert.True(gateManager.RegisterCallback(throwing));
            Assert.True(gateManager.RegisterCallback(listening));
            // Registering the same listener again is refused, so it hears each change once.
            Assert.False(gateManager.RegisterCallback(listening));
            Assert.True(gateManager.RegisterCallback(unregistered));
            Assert.True(gateManager.UnregisterCallback(unregistered));
            Assert.False(gateManager.UnregisterCallback(unregistered));

            Assert.False(gateManager.IsFeatureEnabledExternal("RealTime"));
            gateManager.OverrideFeatureGate("RealTime", true);
            gateManager.RequestRestart();

            // The throwing listener throws on the change, yet the listening one still hears it
            // exactly once, and the unregistered one hears nothing.
            Assert.Equal(new[] { ("RealTime", true) }, listening.Changes);
            Assert.Single(throwing.Changes);
            Assert.Empty(unregistered.Changes);
            // RequestRestart reaches both registered listeners once each, the throwing one
            // included.
            Assert.Equal(1, listening.Restarts);
            Assert.Equal(1, throwing.Restarts);
            Factory.ReleaseInstance(gateManager);
        }

        [Fact]
        public void UpdateConfiguration_TakesTheNewLocaleAndTheNamesOfKnownGates()
        {
            var config = Config("Locale", false, new FeatureGate("A", FeatureStyles.None) { DisplayName = "Feature", Description = "Text" });
            config.Locale = new CultureInfo("en-US");
            var gateManager = Factory.CreateInstance(config)!;

            var update = Config("Locale", false, new FeatureGate("A", FeatureStyles.None) { DisplayName = "Funktion", Description = "Beschreibung" }, Gate("New"));
            update.Locale = new CultureInfo("de-DE");
            update.LocalizedStrings = new() { ["Title"] = "Titel" };
            Assert.True(gateManager.UpdateConfiguration(update));

            Assert.Equal("de-DE", gateManager.GateManagerConfig.Locale.Name);
            Assert.Equal("Titel", gateManager.GateManagerConfig.LocalizedStrings["Title"]);
            var gate = gateManager.GetComplexFeatureGateCopy("A")!;
            Assert.Equal("Funktion", gate.DisplayName);
            Assert.Equal("Beschreibung", gate.Description);
            // The known gate takes its new display name and description, but a gate that only the
            // update declares is not added.
            Assert.Null(gateManager.GetComplexFeatureGateCopy("New"));
            Factory.ReleaseInstance(gateManager);
        }

        [Fact]
        public void Diagnostics_DumpTheEnabledGatesOnEverySaveUnlessTurnedOff()
        {
            var path = Path.Combine(Folder, "NordaVo", "GateManager", "1", "Diagnostics.Diagnostics.json");
            var gateManager = Create("Diagnostics", false, Gate("On", FeatureStyles.DefaultEnabled), Gate("Off"));
            // The override causes a save, and the save writes the dump without any release.
            gateManager.OverrideFeatureGate("Off", true);

            var dump = JsonNode.Parse(File.ReadAllText(path))!;
            Assert.Equal("Diagnostics", (string?)dump["Product"]);
            Assert.Equal("1.0", (string?)dump["Version"]);
            Assert.False((bool?)dump["IsOnline"]);
            // Both gates are enabled, one by default and one by the override; Order makes the
            // check independent of the dump's key order.
            Assert.Equal(new[] { "Off", "On" }, dump["FeatureGates"]!.AsObject().Select(gate => gate.Key).Order());

            // The switch is static, so finally restores it for the tests that follow.
            GateManager.DumpFeatureGatesDiagnostics = false;
            try
            {
                File.Delete(path);
                // Clearing the override with null still saves, since the settings lose Off, but no
                // dump is written while the switch is off.
                gateManager.OverrideFeatureGate("Off", null);
                Assert.False(File.Exists(path));
                Assert.False(LoadSettings("Diagnostics").FeatureGates.ContainsKey("Off"));
            }
            finally
            {
                GateManager.DumpFeatureGatesDiagnostics = true;
                Factory.ReleaseInstance(gateManager);
            }
        }
    }
}
