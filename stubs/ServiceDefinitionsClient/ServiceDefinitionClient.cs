// Stand-in for the maker's service-definitions client and its server, which can't be had here:
// it reads a JSON list of {Product, MajorVersion, ServiceName, MobileKey} from the file that the
// environment variable SERVICE_DEFINITIONS_FILE names. A missing file throws, as an unreachable
// server would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using ServiceDefinitions;

namespace ServiceDefinitions
{
    /// <summary>
    /// FeatureGatesService is the feature flag service of a product.
    /// </summary>
    public class FeatureGatesService
    {
        /// <summary>
        /// ServiceName
        /// </summary>
        public string? ServiceName { get; init; }

        /// <summary>
        /// MobileKey
        /// </summary>
        public string? MobileKey { get; init; }
    }
}

namespace ServiceDefinitionsClient
{
    /// <summary>
    /// ServiceDefinitionClient looks up the services of a product.
    /// </summary>
    public class ServiceDefinitionClient
    {
        /// <summary>
        /// Environment of the service-definitions server.
        /// </summary>
        public enum Environment
        {
            Production,
        }

        /// <summary>
        /// CreateClient
        /// </summary>
        public static ServiceDefinitionClient CreateClient(Environment environment) => new ServiceDefinitionClient();

        /// <summary>
        /// FeatureGatesServices returns the feature flag services defined for the product and its major version.
        /// </summary>
        public List<FeatureGatesService> FeatureGatesServices(string product, Version version)
        {
            string path = System.Environment.GetEnvironmentVariable("SERVICE_DEFINITIONS_FILE") ?? string.Empty;
            var services = new List<FeatureGatesService>();
            foreach (var definition in JsonNode.Parse(File.ReadAllText(path))!.AsArray())
            {
                if ((string?)definition?["Product"] == product && (int?)definition?["MajorVersion"] == version.Major)
                {
                    services.Add(new FeatureGatesService() { ServiceName = (string?)definition!["ServiceName"], MobileKey = (string?)definition["MobileKey"] });
                }
            }

            return services;
        }
    }
}
