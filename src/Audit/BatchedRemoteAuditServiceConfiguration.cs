/*
 * Reads the remote audit settings. The endpoint is the configured base URL with
 * "/v1/audit/entitlements" appended, and IsValid is true only when that key exists. The batch size
 * defaults to 100 and the post period to 10 seconds.
 */
using System;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Audit
{
    public class BatchedRemoteAuditServiceConfiguration : IBatchedRemoteAuditServiceConfiguration
    {
        public BatchedRemoteAuditServiceConfiguration(IServicesConfiguration configuration)
        {
            if (configuration.TryGetConfiguration<string>("RemoteAuditPublisherEntitlementBaseUrl", out var baseUrlString))
            {
                var baseUrlBuilder = new UriBuilder(baseUrlString);
                // Appends to the existing path without its trailing slash, so a base path of /api
                // or /api/ becomes /api/v1/audit/entitlements.
                baseUrlBuilder.Path = baseUrlBuilder.Path.TrimEnd('/') + "/v1/audit/entitlements";

                RemoteUri = baseUrlBuilder.Uri;
                IsValid = true;
            }
            else
            {
                // RemoteUri stays null in this case.
                IsValid = false;
            }

            MaxBatchSize = configuration.GetConfigurationOrDefault<int>("RemoteAuditPublisherMaxBatchSize", 100);
            PeriodicPostPeriod = configuration.GetConfigurationOrDefault<TimeSpan>("RemoteAuditPublisherAutomaticPostPeriod", TimeSpan.FromSeconds(10));
        }

        public bool IsValid { get; }
        public Uri RemoteUri { get; }

        public int MaxBatchSize { get; }
        public TimeSpan PeriodicPostPeriod { get; }
    }
}
