// Stand-in for LaunchDarkly's client SDK and its service, which NuGet doesn't serve here: the flags
// of each mobile key come from the JSON file {"<mobile key>": {"<flag>": true|false}} that the
// environment variable LAUNCHDARKLY_FLAGS_FILE names, and each flag changed, added or removed in
// it while the client lives raises FlagValueChanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LaunchDarkly.Sdk.Client.Integrations;
using LaunchDarkly.Sdk.Client.Interfaces;

namespace LaunchDarkly.Sdk.Client
{
    /// <summary>
    /// LdClient evaluates the flags of one mobile key. Only one client lives per copy of this assembly.
    /// </summary>
    public sealed class LdClient : IFlagTracker, IDisposable
    {
        private static readonly object _instanceLock = new object();
        private readonly object _flagsLock = new object();
        private readonly FlagFileSource _flagSource;
        // Null while the client is not ready: no file, or no entry for the mobile key.
        private Dictionary<string, bool>? _flags;

        private LdClient(string mobileKey)
        {
            _flagSource = new FlagFileSource(mobileKey, OnFlagFileChanged);
            _flags = _flagSource.Read();
        }

        /// <summary>
        /// Instance is the client that Init created, until it is disposed.
        /// </summary>
        public static LdClient? Instance { get; private set; }

        /// <summary>
        /// FlagTracker
        /// </summary>
        public IFlagTracker FlagTracker => this;

        /// <summary>
        /// FlagValueChanged is raised for each flag changed, added or removed on the service.
        /// </summary>
        public event EventHandler<FlagValueChangeEvent>? FlagValueChanged;

        /// <summary>
        /// Init creates the client; a second client while one lives is refused.
        /// </summary>
        public static LdClient Init(string mobileKey, User user, TimeSpan maxWaitTime)
        {
            lock (_instanceLock)
            {
                if (Instance != null)
                {
                    throw new InvalidOperationException("client app is creating multiple instances. use LdClient.Instance to see the current instance.");
                }

                Instance = new LdClient(mobileKey);
                return Instance;
            }
        }

        /// <summary>
        /// AllFlags
        /// </summary>
        public IDictionary<string, LdValue> AllFlags()
        {
            lock (_flagsLock)
            {
                return (_flags ?? new Dictionary<string, bool>()).ToDictionary(flag => flag.Key, flag => LdValue.Of(flag.Value));
            }
        }

        /// <summary>
        /// BoolVariationDetail returns the flag's value, or the default with the error that kept it.
        /// </summary>
        public EvaluationDetail<bool> BoolVariationDetail(string key, bool defaultValue)
        {
            lock (_flagsLock)
            {
                if (_flags == null)
                {
                    return new EvaluationDetail<bool>(defaultValue, true, new EvaluationReason(EvaluationReasonKind.Error, EvaluationErrorKind.ClientNotReady));
                }

                if (!_flags.TryGetValue(key, out bool value))
                {
                    return new EvaluationDetail<bool>(defaultValue, true, new EvaluationReason(EvaluationReasonKind.Error, EvaluationErrorKind.FlagNotFound));
                }

                return new EvaluationDetail<bool>(value, false, new EvaluationReason(EvaluationReasonKind.Fallthrough, null));
            }
        }

        /// <summary>
        /// Dispose stops watching the flags and ends Instance.
        /// </summary>
        public void Dispose()
        {
            _flagSource.Dispose();
            lock (_instanceLock)
            {
                if (Instance == this)
                {
                    Instance = null;
                }
            }
        }

        private void OnFlagFileChanged()
        {
            var changes = new List<FlagValueChangeEvent>();
            lock (_flagsLock)
            {
                // A file that can't be read, as while it is written, keeps the flags last known.
                var flags = _flagSource.Read();
                if (flags == null)
                {
                    return;
                }

                var previous = _flags ?? new Dictionary<string, bool>();
                foreach (var flag in flags.Where(flag => !previous.TryGetValue(flag.Key, out bool value) || value != flag.Value))
                {
                    changes.Add(new FlagValueChangeEvent(flag.Key, LdValue.Of(flag.Value), false));
                }

                foreach (var flag in previous.Where(flag => !flags.ContainsKey(flag.Key)))
                {
                    changes.Add(new FlagValueChangeEvent(flag.Key, default, true));
                }

                _flags = flags;
            }

            foreach (var change in changes)
            {
                FlagValueChanged?.Invoke(this, change);
            }
        }
    }
}

namespace LaunchDarkly.Sdk.Client.Interfaces
{
    /// <summary>
    /// IFlagTracker tells of flag changes.
    /// </summary>
    public interface IFlagTracker
    {
        /// <summary>
        /// FlagValueChanged
        /// </summary>
        event EventHandler<FlagValueChangeEvent> FlagValueChanged;
    }

    /// <summary>
    /// FlagValueChangeEvent tells the new value of a flag, or that it was removed.
    /// </summary>
    public class FlagValueChangeEvent
    {
        /// <summary>
        /// FlagValueChangeEvent
        /// </summary>
        public FlagValueChangeEvent(string key, LdValue newValue, bool deleted)
        {
            Key = key;
            NewValue = newValue;
            Deleted = deleted;
        }

        /// <summary>
        /// Key
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// NewValue
        /// </summary>
        public LdValue NewValue { get; }

        /// <summary>
        /// Deleted is true when the flag was removed.
        /// </summary>
        public bool Deleted { get; }
    }
}

namespace LaunchDarkly.Sdk.Client.Integrations
{
    /// <summary>
    /// FlagFileSource reads the flags of one mobile key from the file LAUNCHDARKLY_FLAGS_FILE names and watches that file.
    /// </summary>
    public sealed class FlagFileSource : IDisposable
    {
        private readonly string _mobileKey;
        private readonly string? _path;
        private readonly FileSystemWatcher? _watcher;

        /// <summary>
        /// FlagFileSource calls onFileChanged whenever the file changes.
        /// </summary>
        public FlagFileSource(string mobileKey, Action onFileChanged)
        {
            _mobileKey = mobileKey;
            _path = Environment.GetEnvironmentVariable("LAUNCHDARKLY_FLAGS_FILE");
            string? directory = string.IsNullOrWhiteSpace(_path) ? null : Path.GetDirectoryName(Path.GetFullPath(_path));
            if (Directory.Exists(directory))
            {
                _watcher = new FileSystemWatcher(directory, Path.GetFileName(_path)!);
                _watcher.Changed += (sender, e) => onFileChanged();
                _watcher.Created += (sender, e) => onFileChanged();
                _watcher.Renamed += (sender, e) => onFileChanged();
                _watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Read returns the flags of the mobile key, or null when the file or its entry can't be read.
        /// </summary>
        public Dictionary<string, bool>? Read()
        {
            try
            {
                var flagsByKey = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, bool>>>(File.ReadAllText(_path!));
                return flagsByKey != null && flagsByKey.TryGetValue(_mobileKey, out var flags) ? flags : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Dispose stops watching the file.
        /// </summary>
        public void Dispose()
        {
            _watcher?.Dispose();
        }
    }
}
