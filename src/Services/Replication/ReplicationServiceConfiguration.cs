/*
 * Reads the replication settings from IServicesConfiguration and falls back to defaults. These are
 * a "licenses" folder under the Unity user directory for extraction, no retries, a 10-second retry
 * period and an hourly replication period. Each property looks up its value on every access rather
 * than storing it, and IsValid reports why the base URL setting cannot be used.
 */
using System;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.Replication
{
    public class ReplicationServiceConfiguration
    {
        public const string LicensingServiceBaseUrlConfigKey = "licensingServiceBaseUrl";

        private readonly string m_DefaultTargetPath;
        private readonly IServicesConfiguration m_ServicesConfiguration;

        public ReplicationServiceConfiguration(IServicesConfiguration servicesConfiguration)
        {
            m_DefaultTargetPath = System.IO.Path.Combine(UnityPaths.UnityUserDirectory, "licenses");
            ClientContextConfiguration = new ClientContextConfiguration(servicesConfiguration);
            m_ServicesConfiguration = servicesConfiguration;
        }

        /// <summary>
        /// An absent key yields the empty string, which IsValid reports as a missing URL.
        /// </summary>
        private string LicenseServiceBaseUrlConfig => m_ServicesConfiguration.GetConfigurationOrDefault(LicensingServiceBaseUrlConfigKey, string.Empty);

        /// <summary>
        /// Returns null when the setting is empty or not an absolute URI, so callers should check
        /// IsValid before using it.
        /// </summary>
        public Uri LicenseServiceBaseUrl => Uri.TryCreate(LicenseServiceBaseUrlConfig, UriKind.Absolute, out var uri) ? uri : null;

        public string TargetPath => m_ServicesConfiguration.GetConfigurationOrDefault("targetPath", m_DefaultTargetPath);

        public int RetryCount => m_ServicesConfiguration.GetConfigurationOrDefault("retryCount", 0);

        public TimeSpan RetryPeriod => m_ServicesConfiguration.GetConfigurationOrDefault("retryPeriod", TimeSpan.FromSeconds(10));

        public TimeSpan ReplicationPeriod => m_ServicesConfiguration.GetConfigurationOrDefault("replicationPeriod", TimeSpan.FromHours(1));

        public ClientContextConfiguration ClientContextConfiguration { get; }

        public bool IsValid(out string errorMessage)
        {
            errorMessage = null;

            // Make sure we have a valid licensing service URL configured
            var licensingServiceBaseUrlConfig = LicenseServiceBaseUrlConfig;
            // Only the URL is checked; the target path, retry and period settings are accepted as
            // configured or defaulted.
            if (string.IsNullOrEmpty(licensingServiceBaseUrlConfig))
            {
                errorMessage = $"Failed to acquire Licensing Service URL from configuration under configuration key: {LicensingServiceBaseUrlConfigKey}";
                return false;
            }
            
            if (!Uri.IsWellFormedUriString(licensingServiceBaseUrlConfig, UriKind.Absolute))
            {
                errorMessage = $"Invalid value for Licensing Service URL from configuration under configuration key {LicensingServiceBaseUrlConfigKey}: {licensingServiceBaseUrlConfig}";
                return false;
            }
            return true;
        }
    }
}
