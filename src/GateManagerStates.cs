using Microsoft.Win32;
using FSLogging;
using System;

namespace GateManagerManaged
{
    // Suppressed categories defined in GateManager UIConfig to control suppressing features.
    [Flags]
    internal enum SuppressedCategories
    {
        None = 0,
        BetaFeatures = 1 << 0,
        ProductionFeatures = 1 << 1,
    };

    /// <summary>
    /// In-memory storage for GateManager states.
    /// This clas holds the memory administered and user defined flags in memory, and doesn't save anywhere or restore from outside.
    /// </summary>
    internal class GateManagerStates
    {
        /// <summary>
        /// Default instance with default setting. nothing is suppressed.
        /// </summary>
        static public GateManagerStates Default { get; } = new GateManagerStates();

        /// <summary>
        /// Constructor. Initialize with default setting. nothing is suppressed.
        /// </summary>
        public GateManagerStates() { }

        /// <summary>
        /// Constructor, initializing with outside data.
        /// </summary>
        /// <param name="userSuppressedCategories">intial user suppressed category</param>
        /// <param name="adminSuppressedCategories">initial admin suppressed category</param>
        public GateManagerStates(SuppressedCategories userSuppressedCategories, SuppressedCategories adminSuppressedCategories)
        {
            _userSuppressedCategories = userSuppressedCategories;
            _adminSuppressedCategories = adminSuppressedCategories;
        }

        /// <summary>
        /// Check bits in the admin suppressed categories.
        /// If return true, corresponding gates are suppressed.
        /// </summary>
        public virtual bool BetaFeaturesAdminSuppressed
        {
            get
            {
                // Only the admin bits decide this; user bits are read separately.
                return _adminSuppressedCategories.HasFlag(SuppressedCategories.BetaFeatures);
            }
            // Admin values are read-only to callers; only this class and subclasses may change
            // them.
            protected set
            {
                AddOrCleanFlag(ref _adminSuppressedCategories, SuppressedCategories.BetaFeatures, value);
            }
        }

        /// <summary>
        /// Check bits in the user suppressed categories.
        /// If return true, corresponding gates are suppressed per user.
        /// </summary>
        public virtual bool BetaFeaturesUserSuppressed
        {
            get
            {
                return _userSuppressedCategories.HasFlag(SuppressedCategories.BetaFeatures);
            }
            set
            {
                AddOrCleanFlag(ref _userSuppressedCategories, SuppressedCategories.BetaFeatures, value);
            }
        }

        /// <summary>
        /// Check bits in the admin suppressed categories.
        /// If return true, corresponding gates are suppressed.
        /// </summary>
        public virtual bool ProductionFeaturesAdminSuppressed
        {
            get
            {
                return _adminSuppressedCategories.HasFlag(SuppressedCategories.ProductionFeatures);
            }
            protected set
            {
                AddOrCleanFlag(ref _adminSuppressedCategories, SuppressedCategories.ProductionFeatures, value);
            }
        }

        /// <summary>
        /// Check bits in the user suppressed categories.
        /// If return true, corresponding gates are suppressed per user.
        /// </summary>
        public virtual bool ProductionFeaturesUserSuppressed
        {
            get
            {
                return _userSuppressedCategories.HasFlag(SuppressedCategories.ProductionFeatures);
            }
            set
            {
                AddOrCleanFlag(ref _userSuppressedCategories, SuppressedCategories.ProductionFeatures, value);
            }
        }

        /// <summary>
        /// A helper function to add or clear a flag
        /// </summary>
        /// <param name="target">the value being modified</param>
        /// <param name="value">the value being added or cleared</param>
        /// <param name="addOrClear">add when true, clear when false</param>

        private void AddOrCleanFlag(ref SuppressedCategories target, SuppressedCategories value, bool addOrClear)
        {
            if (addOrClear)
            {
                // Setting a flag already present or clearing one already absent leaves the value
                // unchanged, so repeated calls are harmless.
                target = target | value;
            }
            else
            {
                // Clears only the given bit; other categories in the same value are kept, e.g. 3
                // with BetaFeatures cleared gives 2.
                target = target & ~value;
            }
        }

        /// <summary>
        /// Administered suppressed categories.
        /// Gates(Features) in this category are suppressed.
        /// </summary>
        protected SuppressedCategories _adminSuppressedCategories;

        /// <summary>
        /// User defined suppressed categories.
        /// Gates(Features) in this category are a candidate to be suppressed.
        /// Logical product of the administered and the user defined categories together make the final decision.
        /// </summary>
        protected SuppressedCategories _userSuppressedCategories;
    }

    /// <summary>
    /// Registry backed User defined suppressed categories.
    /// This class restores values from outside(registry) and saves it into the outside too.
    /// </summary>
    internal class GateManagerStatesFromStorage : GateManagerStates
    {
        private const string RegKeyPath = @"SOFTWARE\NordaVo\" + "GateManager";
        private const string SuppressedValueName = "Suppressed";

        /// <summary>
        /// Constructor, restore the suppressed values from where ever they are stored.
        /// </summary>
        public GateManagerStatesFromStorage() : base()
        {
            // Admin choices are read from the local machine hive, user choices from the current
            // user hive, both in the 64-bit view.
            _adminSuppressedCategories = LoadSuppressedCategories(RegistryHive.LocalMachine);
            _userSuppressedCategories = LoadSuppressedCategories(RegistryHive.CurrentUser);
        }

        public override bool BetaFeaturesUserSuppressed
        {
            set
            {
                // Updates memory first so the saved value includes this change; the write happens
                // on every set, even if unchanged.
                base.BetaFeaturesUserSuppressed = value;
                SaveSuppressedCategories(RegistryHive.CurrentUser, _userSuppressedCategories);
            }
        }

        public override bool ProductionFeaturesUserSuppressed
        {
            set
            {
                base.ProductionFeaturesUserSuppressed = value;
                SaveSuppressedCategories(RegistryHive.CurrentUser, _userSuppressedCategories);
            }
        }

        private SuppressedCategories LoadSuppressedCategories(RegistryHive registryHive)
        {
            try
            {
                using (RegistryKey registryKeyBase = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
                using (RegistryKey registryKey = registryKeyBase.OpenSubKey(RegKeyPath))
                {
                    // A missing key, a missing value or a non-integer value all end as None; the
                    // default 0 also maps to None.
                    if (registryKey?.GetValue(SuppressedValueName, 0) is int suppressedValue)
                    {
                        // The cast keeps any unknown bits, which the flag checks simply ignore.
                        return (SuppressedCategories)suppressedValue;
                    }
                }
            }
            catch (Exception e)
            {
                // Registry failures are logged and never thrown; the caller gets None.
                Logging.FSLogWarning(LogGateManager.General, e.Message, e.ToString());
            }

            return SuppressedCategories.None;
        }

        private void SaveSuppressedCategories(RegistryHive registryHive, SuppressedCategories suppressedCategories)
        {
            try
            {
                // Always opens the current user hive, whatever hive is passed in.
                using (RegistryKey registryKeyBase = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey registryKey = registryKeyBase.CreateSubKey(RegKeyPath))
                {
                    // CreateSubKey makes the key when absent; the value is stored as a 32-bit
                    // integer.
                    registryKey?.SetValue(SuppressedValueName, (int)suppressedCategories);
                }
            }
            catch (Exception e)
            {
                // A failed save is logged only; the in-memory value stays changed.
                Logging.FSLogWarning(LogGateManager.General, e.Message, e.ToString());
            }
        }
    }
}
