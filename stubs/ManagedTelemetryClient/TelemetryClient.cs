// Stand-in for the maker's ManagedTelemetryClient library and its telemetry service, which can't
// be had here: each data point submitted between Initialize and Uninitialize is appended as one
// JSON line to the file that the environment variable TELEMETRY_FILE names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ManagedTelemetryClient
{
    /// <summary>
    /// TelemetryProduct
    /// </summary>
    public static class TelemetryProduct
    {
        /// <summary>
        /// Product the telemetry is sent for.
        /// </summary>
        public enum Product
        {
            UndefinedProduct,
            JAWSProduct,
            ZoomTextProduct,
            FusionProduct,
        }
    }

    /// <summary>
    /// TelemetryAttribute is one name and value of a data point.
    /// </summary>
    public class TelemetryAttribute
    {
        /// <summary>
        /// TelemetryAttribute
        /// </summary>
        public TelemetryAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Value
        /// </summary>
        public string Value { get; }
    }

    /// <summary>
    /// TelemetryClient opens and closes the telemetry file.
    /// </summary>
    public class TelemetryClient
    {
        private static readonly object _lock = new object();
        private string? _filePath;

        /// <summary>
        /// Instance
        /// </summary>
        public static TelemetryClient Instance { get; } = new TelemetryClient();

        /// <summary>
        /// Initialize returns 0, or a negative code when TELEMETRY_FILE names no file.
        /// </summary>
        public int Initialize(TelemetryProduct.Product product, bool isVerbose)
        {
            string? filePath = Environment.GetEnvironmentVariable("TELEMETRY_FILE");
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return -1;
            }

            lock (_lock)
            {
                _filePath = filePath;
            }

            return 0;
        }

        /// <summary>
        /// Uninitialize
        /// </summary>
        public void Uninitialize()
        {
            lock (_lock)
            {
                _filePath = null;
            }
        }

        internal void Append(string name, List<TelemetryAttribute> attributes)
        {
            lock (_lock)
            {
                // Data points outside Initialize and Uninitialize are dropped.
                if (_filePath != null)
                {
                    var dataPoint = new { Name = name, Attributes = attributes.ToDictionary(a => a.Name, a => a.Value) };
                    File.AppendAllText(_filePath, JsonSerializer.Serialize(dataPoint) + Environment.NewLine);
                }
            }
        }
    }

    /// <summary>
    /// TelemetryDataPoint
    /// </summary>
    public static class TelemetryDataPoint
    {
        /// <summary>
        /// Submit sends one data point.
        /// </summary>
        public static void Submit(string name, List<TelemetryAttribute> attributes) => TelemetryClient.Instance.Append(name, attributes);
    }
}
