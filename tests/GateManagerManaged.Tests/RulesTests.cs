/*
 * Checks the rules the gate manager's jobs rest on. It covers how a ComplexFeatureGate ranks
 * suppression, override, user choice, service value and default, which user choices it keeps and
 * when it needs a restart, and which gates a copy leaves out. It also covers how settings files
 * load on faults, how the feature flag service factory matches overrides and how the gate manager
 * collection counts references.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static GateManagerManaged.Tests.TestEnvironment;

namespace GateManagerManaged.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Attribute arguments must be constants, so the combined styles are named here for
        /// InlineData.
        /// </summary>
        private const FeatureStyles Beta = FeatureStyles.BetaFeature;
        private const FeatureStyles BetaDefaultEnabled = FeatureStyles.BetaFeature | FeatureStyles.DefaultEnabled;

        /// <summary>
        /// Arguments are style, beta suppressed, production suppressed, user, service, override and
        /// expected. The first row has every source on, yet production suppression turns the gate
        /// off; the second lets override true beat user false. A beta gate turns on with override
        /// true and no service value, but not with user true alone.
        /// </summary>
        [Theory]
        // Production features: suppression, enabled override, user, service, default.
        [InlineData(FeatureStyles.None, false, true, true, true, true, false)]
        [InlineData(FeatureStyles.None, false, false, false, null, true, true)]
        [InlineData(FeatureStyles.None, false, false, true, false, null, true)]
        [InlineData(FeatureStyles.DefaultEnabled, false, false, null, false, null, false)]
        [InlineData(FeatureStyles.DefaultEnabled, false, false, null, null, null, true)]
        // Beta features: off unless the service enables them, then user and default.
        [InlineData(BetaDefaultEnabled, true, false, null, true, true, false)]
        [InlineData(BetaDefaultEnabled, false, true, null, true, null, true)]
        [InlineData(Beta, false, false, null, null, true, true)]
        [InlineData(Beta, false, false, true, null, null, false)]
        [InlineData(BetaDefaultEnabled, false, false, null, false, null, false)]
        [InlineData(BetaDefaultEnabled, false, false, false, true, null, false)]
        public void ComplexFeatureGate_FollowsThePrecedence(FeatureStyles featureStyle, bool betaSuppressed, bool productionSuppressed,
            bool? userEnabled, bool? serviceEnabled, bool? isEnabledOverride, bool expected)
        {
            var gate = new ComplexFeatureGate(Gate("A", featureStyle), betaSuppressed, productionSuppressed, userEnabled, serviceEnabled, isEnabledOverride);

            Assert.Equal(expected, gate.IsEnabled);
        }

        [Fact]
        public void ComplexFeatureGate_KeepsOnlyUserChoicesThatChangeTheResult()
        {
            // The user's true matches what the default-enabled gate already gives, so it isn't
            // kept and UserEnabled reads null.
            var gate = new ComplexFeatureGate(Gate("A", FeatureStyles.DefaultEnabled), true, null, null);
            Assert.Null(gate.UserEnabled);
            Assert.True(gate.CanUserOverride);

            gate.UserEnabled = false;
            Assert.False(gate.UserEnabled);

            gate.ServiceEnabled = false;
            // With the service now off, the user's false no longer changes the result and is
            // dropped.
            Assert.Null(gate.UserEnabled);

            // A beta gate without a service value is off whatever the user picks, so the user
            // can't override it.
            Assert.False(new ComplexFeatureGate(Gate("B", Beta), null, null, null).CanUserOverride);
        }

        [Fact]
        public void ComplexFeatureGate_RequiresARestartOnlyWhenAQueriedFixedStateIsStale()
        {
            var gate = new ComplexFeatureGate(Gate("A"), null, null, null);
            gate.UserEnabled = true;
            Assert.False(gate.IsRestartRequired);

            gate.UserEnabled = null;
            gate.IsFeatureStateQueried = true;
            // Once the gate has been queried as off, a user change leaves IsEnabled at the queried
            // off and asks for a restart.
            gate.UserEnabled = true;
            Assert.False(gate.IsEnabled);
            Assert.True(gate.IsRestartRequired);

            var realTime = new ComplexFeatureGate(Gate("B", FeatureStyles.UseRealTimeState), null, null, null);
            realTime.IsFeatureStateQueried = true;
            realTime.UserEnabled = true;
            // A real-time gate takes the change at once, so this one needs no restart.
            Assert.False(realTime.IsRestartRequired);
        }

        [Fact]
        public void GetComplexFeatureGatesCopy_LeavesOutWhatTheUserCannotOverride()
        {
            var gateManager = Create("Copies", false, Gate("Production"), Gate("Beta", Beta));

            // With both flags false every gate is copied; the first flag keeps only beta gates.
            Assert.Equal(new[] { "Beta", "Production" }, gateManager.GetComplexFeatureGatesCopy(false, false).Keys.Order());
            Assert.Equal(new[] { "Beta" }, gateManager.GetComplexFeatureGatesCopy(true, false).Keys);
            // Without a service value the beta gate is always off.
            Assert.Equal(new[] { "Production" }, gateManager.GetComplexFeatureGatesCopy(false, true).Keys);

            // With production features suppressed, no gate is left that the user can override. The
            // states are static, so finally restores the default.
            GateManager.GateManagerStates = new GateManagerStates(SuppressedCategories.None, SuppressedCategories.ProductionFeatures);
            try
            {
                Assert.Empty(gateManager.GetComplexFeatureGatesCopy(false, true));
            }
            finally
            {
                GateManager.GateManagerStates = new GateManagerStates();
                GateManagerFactory.Instance.ReleaseInstance(gateManager);
            }
        }

        [Fact]
        public void SettingsFile_LoadsEmptySettingsForEveryFaultAndOverrideStopsSaving()
        {
            var factory = FeatureGateSettingsFactory.Instance;
            WriteSettings("Broken", "{ not json");
            WriteSettings("JsonNull", "null");

            // A missing file, malformed JSON, a JSON null and a blank product name each load as
            // empty settings instead of failing.
            Assert.Empty(LoadSettings("Missing").FeatureGates);
            Assert.Empty(LoadSettings("Broken").FeatureGates);
            Assert.Empty(LoadSettings("JsonNull").FeatureGates);
            Assert.Empty(LoadSettings(" ").FeatureGates);

            var overridden = new FeatureGateSettings();
            factory.Override = overridden;
            try
            {
                // While Override is set, Load returns that object whatever the file holds, and
                // Save writes no file.
                Assert.Same(overridden, LoadSettings("Broken"));
                factory.Save("Saved", ProductVersion, new FeatureGateSettings(ProductVersion, new()));
                Assert.False(File.Exists(FeatureGateSettingsFactory.GetSettingsFilePath("Saved", ProductVersion)));
            }
            finally
            {
                factory.Override = null;
            }
        }

        [Fact]
        public void FeatureFlagServiceFactory_OverridesOnlyTheExactProductAndVersion()
        {
            var factory = FeatureFlagServiceFactory.Instance;
            var service = new LaunchDarklyCommunicator();

            factory.Override("Overridden", ProductVersion, service);
            Assert.Same(service, factory.CreateFeatureFlagServiceInstance("Overridden", ProductVersion));
            // Version(1, 0) and Version(1, 0, 0) are not equal, because the first has build -1 and
            // the second build 0, so the three-part version gets no override.
            Assert.NotSame(service, factory.CreateFeatureFlagServiceInstance("Overridden", new Version(1, 0, 0)));
            Assert.NotSame(service, factory.CreateFeatureFlagServiceInstance("Other", ProductVersion));

            factory.Override("Overridden", ProductVersion, null);
            Assert.NotSame(service, factory.CreateFeatureFlagServiceInstance("Overridden", ProductVersion));
            factory.Override("Overridden", ProductVersion, null);
        }

        [Fact]
        public void GateManagerCollection_CountsReferencesAndRemovesOnTheLastRelease()
        {
            var collection = new GateManagerCollection();
            var config = Config("Counted", false);
            var gateManager = new GateManager();
            Assert.True(gateManager.Initialize(config));
            Assert.False(collection.AddGateManager(null!, config));
            Assert.True(collection.AddGateManager(gateManager, config));

            Assert.Same(gateManager, collection.QueryGateManager("COUNTED", ProductVersion));
            Assert.False(collection.ReleaseGateManager(gateManager));
            // The first release keeps the gate manager in the collection and the second removes
            // it; a release after that finds nothing.
            Assert.True(collection.ReleaseGateManager(gateManager));
            Assert.True(collection.IsEmpty());
            Assert.False(collection.ReleaseGateManager(gateManager));
            gateManager.Destroy();
        }
    }
}
