/*
 * Sets up the shared test environment before any test runs and gives the tests helpers for it. A
 * module initializer points the local application data folder and the variables naming the
 * definitions, flags and telemetry files at one temporary folder. It then writes the default
 * definitions and resets the gate manager's static states. The helpers write and read those files
 * and build configs and instances, and RecordingCallback logs what the gate manager calls on a
 * listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using GateManagerManaged;
using Xunit;

// GateManager keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GateManagerManaged.Tests
{
    /// <summary>
    /// Points the local application data folder and the stand-ins at files in a temporary folder.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// Created once per test run with a unique name; nothing here deletes it.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("GateManagerTests").FullName;
        /// <summary>
        /// Its major part, 1, is what the definitions client compares against MajorVersion 1 in the
        /// definitions.
        /// </summary>
        public static readonly Version ProductVersion = new Version(1, 0);
        public static string FlagsFile => Path.Combine(Folder, "flags.json");
        public static string DefinitionsFile => Path.Combine(Folder, "definitions.json");
        public static string TelemetryFile => Path.Combine(Folder, "telemetry.jsonl");

        /// <summary>
        /// Runs when the test assembly loads, before any test, so every test sees these variables.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            // On Unix, .NET resolves the local application data folder from XDG_DATA_HOME, so
            // settings and diagnostics land under Folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            Environment.SetEnvironmentVariable("SERVICE_DEFINITIONS_FILE", DefinitionsFile);
            Environment.SetEnvironmentVariable("LAUNCHDARKLY_FLAGS_FILE", FlagsFile);
            Environment.SetEnvironmentVariable("TELEMETRY_FILE", TelemetryFile);
            WriteDefinitions();
            GateManager.GateManagerStates = new GateManagerStates();
        }

        /// <summary>
        /// Defines the mobile key "mob-&lt;product&gt;" for the online test products and the given ones.
        /// </summary>
        public static void WriteDefinitions(params string[] products)
        {
            // The $$ raw string keeps single braces literal and fills in only {{product}}; calling
            // with no products writes just the four online test products.
            var entries = new[] { "OnlineStart", "Unreachable", "LiveChanges", "Isolated" }.Concat(products)
                .Select(product => $$"""{"Product":"{{product}}","MajorVersion":1,"ServiceName":"{{product}} flags","MobileKey":"mob-{{product}}"}""");
            File.WriteAllText(DefinitionsFile, $"[{string.Join(",", entries)}]");
        }

        public static void WriteFlags(string json) => File.WriteAllText(FlagsFile, json);

        public static void WriteSettings(string product, string json)
        {
            // Uses the factory's own path so the file lands exactly where Load reads it; the
            // folder may not exist yet.
            var path = FeatureGateSettingsFactory.GetSettingsFilePath(product, ProductVersion);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
        }

        public static FeatureGateSettings LoadSettings(string product) => FeatureGateSettingsFactory.Instance.Load(product, ProductVersion);

        public static GateManagerConfig Config(string product, bool isOnline, params FeatureGate[] featureGates)
        {
            return new GateManagerConfig(product, ProductVersion, isOnline, featureGates.ToList());
        }

        public static GateManager Create(string product, bool isOnline, params FeatureGate[] featureGates)
        {
            var gateManager = GateManagerFactory.Instance.CreateInstance(Config(product, isOnline, featureGates));
            Assert.NotNull(gateManager);
            return gateManager;
        }

        public static FeatureGate Gate(string featureId, FeatureStyles featureStyle = FeatureStyles.None) => new FeatureGate(featureId, featureStyle);

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds and fails the test once the deadline has passed.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Records what the gate manager calls; throws after recording when asked to.
    /// </summary>
    internal sealed class RecordingCallback : IGateManagerCallback
    {
        public bool Throws { get; init; }
        /// <summary>
        /// A concurrent queue, since flag updates may call back on threads other than the test's.
        /// </summary>
        public ConcurrentQueue<(string FeatureId, bool IsEnabled)> Changes { get; } = new();
        /// <summary>
        /// A field rather than a property, so that Interlocked can take it by ref.
        /// </summary>
        public int Restarts;
        public Action<string>? OnChange { get; init; }

        public void OnFeatureStateChanged(string featureId, bool isEnabled)
        {
            // Records the change and runs OnChange before throwing, so a throwing listener still
            // shows the change.
            Changes.Enqueue((featureId, isEnabled));
            OnChange?.Invoke(featureId);
            if (Throws)
            {
                throw new InvalidOperationException("The listener failed.");
            }
        }

        public void Restart()
        {
            Interlocked.Increment(ref Restarts);
            if (Throws)
            {
                throw new InvalidOperationException("The listener failed.");
            }
        }

        public void OnUIStateChanged(UIType uiType, IntPtr hWnd, bool visible) { }
    }
}
