/*
 * Decides whether a feature is on by layering suppression flags, an admin override, a service
 * value and a user value over the defaults carried by the base FeatureGate. The precedence lives
 * in the four-argument DetermineIsEnabledRealTime. IsEnabledRealTime reevaluates it on every read,
 * while IsEnabled returns a snapshot taken when IsFeatureStateQueried is set to true, unless
 * UseRealTimeState is set. IsRestartRequired compares that snapshot with the live value. A user
 * value is stored only if it changes the outcome, and setting ServiceEnabled re-applies that
 * filter.
 */
namespace GateManagerManaged
{
    internal class ComplexFeatureGate : FeatureGate
    {
        private bool? _serviceEnabled;
        private bool? _userEnabled;
        /// <summary>
        /// Snapshot of IsEnabled taken when IsFeatureStateQueried is set to true; null means no
        /// snapshot exists.
        /// </summary>
        private bool? _cachedEnabled;

        /// <summary>
        /// Constructor to construct an instance of the <see cref="ComplexFeatureGate"/> class from FeatureGate values where FeatureGate values are expected to be readonly.
        /// </summary>
        /// <param name="defaults">A <see cref="FeatureGate"/> containing a feature's default values.</param>
        /// <param name="userEnabled">A value representing the user's enabled setting.</param>
        /// <param name="serviceEnabled">A value representing the service's enabled setting.</param>
        /// <param name="isEnabledOverride">A value representing the central admin's override setting.</param>
        public ComplexFeatureGate(FeatureGate defaults, bool? userEnabled, bool? serviceEnabled, bool? isEnabledOverride)
            : this(defaults, false, false, userEnabled, serviceEnabled, isEnabledOverride)
        { }

        public ComplexFeatureGate(FeatureGate defaults, bool betaFeatureSuppressed, bool productionFeatureSuppressed, bool? userEnabled, bool? serviceEnabled, bool? isEnabledOverride) : base(defaults)
        {
            this.BetaFeatureSuppressed = betaFeatureSuppressed;
            this.ProductionFeatureSuppressed = productionFeatureSuppressed;
            this.IsEnabledOverride = isEnabledOverride;
            // ServiceEnabled is assigned before UserEnabled so the user value is filtered against
            // the final service value; the re-filter inside the ServiceEnabled setter sees a
            // still-null user field here.
            this.ServiceEnabled = serviceEnabled;
            this.UserEnabled = userEnabled;
        }

        public bool BetaFeatureSuppressed { get; set; }

        public bool ProductionFeatureSuppressed { get; set; }

        public bool IsEnabled
        {
            get
            {
                // The snapshot wins only when real-time state is off and one has been taken;
                // otherwise the gate is evaluated live.
                if (!UseRealTimeState && _cachedEnabled != null)
                {
                    return (bool)_cachedEnabled;
                }
                return IsEnabledRealTime;
            }
        }

        public bool IsEnabledRealTime { get { return DetermineIsEnabledRealTime(); } }

        public bool? IsEnabledOverride { get; set; }

        public bool? UserEnabled
        {
            get
            {
                return _userEnabled;
            }

            set
            {
                // Keeps the value only if it changes the result. For a non-beta gate with
                // ServiceEnabled true, true matches the no-user result and is stored as null,
                // while false differs and is kept. For a beta gate with ServiceEnabled null, both
                // evaluations return false before the user value is read, so nothing is stored.
                _userEnabled = IsUserOverriding(value) ? value : null;
            }
        }

        public bool? ServiceEnabled
        {
            get
            {
                return _serviceEnabled;
            }

            set
            {
                _serviceEnabled = value;

                // A new service value changes the baseline IsUserOverriding compares against, so a
                // stored user value that no longer makes a difference is cleared here.
                UserEnabled = _userEnabled;
            }
        }

        public bool IsFeatureStateQueried
        {
            get
            {
                return _cachedEnabled != null;
            }

            set
            {
                // Setting true reads IsEnabled, which returns any existing snapshot when real-time
                // state is off, so a second true keeps the first snapshot. Setting false discards
                // it.
                _cachedEnabled = value ? IsEnabled : null;
            }
        }

        public bool IsRestartRequired
        {
            get
            {
                // A restart is needed only when a snapshot exists and differs from the live value;
                // IsEnabled returns that snapshot at the comparison below.
                if (UseRealTimeState)
                {
                    return false;
                }

                if (IsFeatureStateQueried == false)
                {
                    return false;
                }

                // If the current state and that last known/cached state are the same then NO restart required.
                if (IsEnabled == IsEnabledRealTime)
                {
                    return false;
                }

                return true;
            }
        }

        public bool CanUserOverride
        {
            get
            {
                // Tries both checkbox states; if neither changes the outcome, as with a beta gate
                // whose service value is null or false, the user cannot override.
                var enabledCheckboxOptions = new bool?[] { true, false };
                foreach (var checkboxOption in enabledCheckboxOptions)
                {
                    if (IsUserOverriding(checkboxOption))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public ComplexFeatureGate Clone()
        {
            // Passing this as defaults and running the constructor re-filters the user value; the
            // initializer then copies the snapshot, which the constructor alone would leave empty.
            var copy = new ComplexFeatureGate(this, BetaFeatureSuppressed, ProductionFeatureSuppressed, UserEnabled, ServiceEnabled, IsEnabledOverride)
            {
                _cachedEnabled = _cachedEnabled,
            };

            return copy;
        }

        private bool IsUserOverriding(bool? userEnabled)
        {
            // Suppression and override are fixed off so the test reflects only the service value,
            // the default and beta status.
            if (DetermineIsEnabledRealTime(false, false, userEnabled, null) != DetermineIsEnabledRealTime(false, false, null, null))
            {
                return true;
            }
            return false;
        }

        private bool DetermineIsEnabledRealTime()
        {
            return DetermineIsEnabledRealTime(UserEnabled);
        }

        private bool DetermineIsEnabledRealTime(bool? userEnabled)
        {
            return DetermineIsEnabledRealTime(BetaFeatureSuppressed, ProductionFeatureSuppressed, userEnabled, IsEnabledOverride);
        }

        /// <summary>
        /// Precedence for beta gates: suppression gives false, then the override, then a null or
        /// false service value gives false, then the user value, then the default. Non-beta gates
        /// skip the service check and instead use the service value after the user value. Example:
        /// a non-beta gate with no override or user value, service false and default true yields
        /// false.
        /// </summary>
        private bool DetermineIsEnabledRealTime(bool betaFeatureSuppressed, bool productionFeatureSuppressed, bool? userEnabled, bool? isEnabledOverride)
        {
            if (IsBetaFeature)
            {
                if (betaFeatureSuppressed)
                {
                    return false;
                }

                if (isEnabledOverride != null)
                {
                    return (bool)isEnabledOverride;
                }

                if (ServiceEnabled == null)
                {
                    return false;
                }

                if (ServiceEnabled != null && ServiceEnabled == false)
                {
                    return false;
                }
            }
            else
            {
                if (productionFeatureSuppressed)
                {
                    return false;
                }

                if (isEnabledOverride != null)
                {
                    return (bool)isEnabledOverride;
                }
            }

            if (userEnabled != null)
            {
                return (bool)userEnabled;
            }

            // A beta gate reaching this point has ServiceEnabled true, and it falls through to
            // DefaultEnabled instead of returning the service value.
            if (!IsBetaFeature)
            {
                if (ServiceEnabled != null)
                {
                    return (bool)ServiceEnabled;
                }
            }

            return DefaultEnabled;
        }
    }
}
