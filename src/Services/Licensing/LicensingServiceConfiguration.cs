/*
 * Holds the licensing service settings. The base URL is read from the "licensingServiceBaseUrl"
 * key and parsed as an absolute URI on each access, and the configuration counts as valid exactly
 * when that parse yields a URI.
 */
using System;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services.Licensing
{
    public class LicensingServiceConfiguration
    {
        internal const string LicensingServiceBaseUrlConfigKey = "licensingServiceBaseUrl";
        internal const string InvalidErrorMessage = "Invalid configuration for licensing. Make sure the licensingServiceBaseUrl configuration is a valid URL";

        private readonly IServicesConfiguration m_Configuration;

        public LicensingServiceConfiguration(IServicesConfiguration configuration)
        {
            m_Configuration = configuration;
            ClientContextConfiguration = new ClientContextConfiguration(configuration);
        }

        public Uri LicensingServiceBaseUrl
        {
            get
            {
                if (m_Configuration == null)
                {
                    return null;
                }

                // Yields null when the key is absent or its value does not parse as an absolute
                // URI.
                return m_Configuration.TryGetConfiguration(LicensingServiceBaseUrlConfigKey, out string inputUrl) &&
                       Uri.TryCreate(inputUrl, UriKind.Absolute, out Uri uri) ? uri : null;
            }
        }

        public ClientContextConfiguration ClientContextConfiguration { get; }

        public bool IsValid => LicensingServiceBaseUrl != null;
    }
}
