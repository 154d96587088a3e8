/*
 * Builds the composite context provider that gathers machine and user identity properties, adding
 * one child provider for each feature enabled in the client configuration. CreateInstance starts
 * from an empty CompositeContextProvider and appends children in a fixed order: legacy machine
 * bindings, then the environment provider, then Active Directory. The configuration flags alone
 * decide what is collected. Platform checks happen here at construction time, so an unsupported
 * option is dropped with a warning instead of failing later.
 */
using System.Runtime.InteropServices;
using log4net;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.LegacyLicense;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Construct an <see cref="IContextProvider"/> instance based on the specified configuration.
    /// </summary>
    public static class ContextProviderFactory
    {
        /// <summary>
        /// The context group for legacy machine bindings context properties.
        /// </summary>
        public const string LegacyMachineBindings = "LegacyMachineBindings";

        /// <summary>
        /// The context group for user identity context properties.
        /// </summary>
        public const string UserIdentity = "UserIdentity";

        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ContextProviderFactory));

        /// <summary>
        /// Construct an <see cref="IContextProvider"/> instance based on the specified configuration.
        /// </summary>
        /// <param name="clientContextConfiguration">The configuration to use to build the context provider</param>
        /// <returns>A new <see cref="IContextProvider"/> instance</returns>
        public static IContextProvider CreateInstance(ClientContextConfiguration clientContextConfiguration)
        {
            // With every flag off, the returned composite has no children.
            var compositeContextProvider = new CompositeContextProvider();
            if (clientContextConfiguration.UseLegacyMachineBindings)
            {
                compositeContextProvider.ChildProviders.Add(CreateLegacyMachineBindingsContextProvider());
            }
            
            if (clientContextConfiguration.UseUserIdentity)
            {
                compositeContextProvider.ChildProviders.Add(new EnvironmentContextProvider());
                
                // Active Directory is only considered when user identity is enabled;
                // UseActiveDirectory on its own adds nothing.
                if (clientContextConfiguration.UseActiveDirectory)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        compositeContextProvider.ChildProviders.Add(new ActiveDirectoryUserIdentityContextProvider());
                    }
                    else
                    {
                        // On other platforms the environment provider added above is kept, and
                        // only the Active Directory child is left out.
                        k_Log.Warn("Ignoring Active Directory context provider, not supported on the current platform");
                    }
                }
            }

            return compositeContextProvider;
        }

        private static IContextProvider CreateLegacyMachineBindingsContextProvider()
        {
            ILegacyMachineBindings legacyMachineBindings = null;
            // Picks the machine bindings implementation for the running OS; on any platform other
            // than Windows, Linux or macOS the variable stays null and is handed to the provider
            // as null.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                legacyMachineBindings = new WindowsLegacyMachineBindings();
            } 
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                legacyMachineBindings = new LinuxLegacyMachineBindings();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                legacyMachineBindings = new OSXLegacyMachineBindings();
            }
            return new LegacyMachineBindingsContextProvider(legacyMachineBindings);
        }
    }
}
