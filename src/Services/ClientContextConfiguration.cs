/*
 * Reads client context settings from the services configuration on every property access, without
 * caching. Each setting falls back to a default when its key is unset: legacy machine bindings and
 * user identity default to on, and Active Directory defaults to off. The user identifier default
 * is derived from the Active Directory setting.
 */
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    public class ClientContextConfiguration
    {
        internal const string UseLegacyMachineBindingsConfigKey = "useLegacyMachineBindings";
        internal const string UseUserIdentityConfigKey = "useUserIdentity";
        internal const string UseActiveDirectoryConfigKey = "useActiveDirectory";
        internal const string ClientContextUserIdentifierConfigKey = "clientContextUserIdentifier";
        internal const string ClientContextMachineIdentifierConfigKey = "clientContextMachineIdentifier";

        private readonly IServicesConfiguration m_ServicesConfiguration;

        public ClientContextConfiguration(IServicesConfiguration configuration)
        {
            m_ServicesConfiguration = configuration;
        }

        public bool UseLegacyMachineBindings => m_ServicesConfiguration.GetConfigurationOrDefault<bool>(UseLegacyMachineBindingsConfigKey, true);

        public bool UseUserIdentity => m_ServicesConfiguration.GetConfigurationOrDefault<bool>(UseUserIdentityConfigKey, true);

        public bool UseActiveDirectory => m_ServicesConfiguration.GetConfigurationOrDefault<bool>(UseActiveDirectoryConfigKey, false);

        /// <summary>
        /// With useActiveDirectory set to true the default is "ActiveDirectoryUser"; otherwise it
        /// is "EnvironmentUser". An explicit clientContextUserIdentifier setting overrides either.
        /// </summary>
        private string DefaultUserIdentifierKey => m_ServicesConfiguration.GetConfigurationOrDefault<bool>(UseActiveDirectoryConfigKey, false)
            ? "ActiveDirectoryUser"
            : "EnvironmentUser";

        public string UserIdentifierKey => m_ServicesConfiguration.GetConfigurationOrDefault<string>(ClientContextUserIdentifierConfigKey, DefaultUserIdentifierKey);

        /// <summary>
        /// Uses "Legacy.MachineBinding5" unless clientContextMachineIdentifier is configured.
        /// </summary>
        public string MachineIdentifierKey => m_ServicesConfiguration.GetConfigurationOrDefault<string>(ClientContextMachineIdentifierConfigKey, "Legacy.MachineBinding5");

    }
}
