/*
 * Parses the command line and runs one mode. It either executes floating lease commands and exits,
 * prints the identity context (and optionally entitlements) and exits, or serves entitlement
 * requests over the named pipe until Ctrl+C. Logging is configured before parsing. Pipe mode
 * builds a replication service and a licensing orchestrator around the shared stateful resolver,
 * then starts the multi-client pipe server. It then blocks the calling thread on ShouldExit, which
 * the Ctrl+C handler sets. Collaborators come from replaceable factory delegates, so tests can
 * substitute them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CommandLine;
using log4net;
using log4net.Config;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    class Program
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(Program));

        private readonly Options m_Options;
        private readonly TextWriter m_Output;

        internal static void Main(string[] args)
        {
            Launch(args, Console.Out);
        }

        internal static void Launch(string[] args, TextWriter output)
        {
            ConfigureLogging();

            try
            {
                // When parsing fails or help is requested, WithParsed does not call its callback,
                // and the parser's own output is all that appears. Run executes synchronously
                // inside the callback.
                Parser.Default.ParseArguments<Options>(args)
                    .WithParsed(opts => new Program(opts, output).Run());
            }
            catch (Exception ex)
            {
                // Logged here, then rethrown with `throw;` so the original stack trace is kept.
                k_Log.Error("Unhandled exception caught", ex);
                throw;
            }
        }

        private static void ConfigureLogging()
        {
            var configFileInfo = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logging.config"));
            // ConfigureAndWatch reloads logging.config from the application directory whenever the
            // file changes.
            XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(Constants.LoggingRepository), configFileInfo);
            LoggerAuditService.ConfigureLogging();
        }

        public StatefulEntitlementResolver Resolver { get; }

        /// <summary>
        /// Stays unset until the Ctrl+C handler fires. In pipe mode RunAsync blocks on it.
        /// </summary>
        public ManualResetEvent ShouldExit { get; }

        /// <summary>
        /// Has no setter, unlike the delegates below, so it always uses DefaultResolverFactory.
        /// </summary>
        private ResolverFactory ResolverFactory { get; } = DefaultResolverFactory;

        // internal + setter is used for mocking during tests (reflection based)
        internal Func<LicensingServiceConfiguration, IContextProvider> ContextProviderFactory { private get; set; } = DefaultContextProviderFactory;

        // internal + setter is used for mocking during tests (reflection based)
        internal Func<IServicesConfiguration> ServicesConfigurationFactory { private get; set; } = DefaultServiceConfigurationFactory;

        // internal + setter is used for mocking during tests (reflection based)
        internal Func<IServicesConfiguration, IReplicationService> ReplicationServiceFactory { private get; set; } = DefaultReplicationServiceFactory;

        // internal + setter is used for mocking during tests (reflection based)
        internal Func<LicensingServiceConfiguration, IReplicationService, StatefulEntitlementResolver, ILicensingOrchestrator> LicensingOrchestratorFactory { private get; set; } = DefaultLicensingOrchestratorFactory;

        public Program(Options opts, TextWriter output)
        {
            m_Output = output;
            m_Options = opts;
            // An empty or missing value leaves PlatformHelper.CurrentEnvironment unchanged.
            if (!string.IsNullOrEmpty(opts.Environment))
            {
                PlatformHelper.CurrentEnvironment = opts.Environment;
            }

            // Uses the shared resolver instance, which the pipe-mode orchestrator and the default
            // display path both rely on.
            Resolver = StatefulEntitlementResolver.Instance;
            ShouldExit = new ManualResetEvent(false);
        }

        private static IContextProvider DefaultContextProviderFactory(LicensingServiceConfiguration licensingServiceConfiguration)
        {
            return Services.ContextProviderFactory.CreateInstance(licensingServiceConfiguration.ClientContextConfiguration);
        }

        private static IResolver DefaultResolverFactory(System.Collections.Generic.IEnumerable<string> licenseFiles)
        {
            // Null or empty input falls back to the default license file paths, so the resolver is
            // never built from an empty list.
            if (licenseFiles == null || !licenseFiles.Any())
            {
                licenseFiles = PathProviderUtility.DefaultLicenseFilePaths;
            }

            return ResolverBuilder.BuildResolverFromMappingResult(LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, false), true, null, null);
        }

        private static ServicesConfiguration DefaultServiceConfigurationFactory()
        {
            var servicesConfiguration = new ServicesConfiguration();
            servicesConfiguration.Initialize();
            return servicesConfiguration;
        }

        private static IReplicationService DefaultReplicationServiceFactory(IServicesConfiguration servicesConfiguration)
        {
            return new ReplicationService(new ReplicationServiceConfiguration(servicesConfiguration), null);
        }

        private static ILicensingOrchestrator DefaultLicensingOrchestratorFactory(LicensingServiceConfiguration licensingServiceConfiguration, IReplicationService replicationService, StatefulEntitlementResolver resolver)
        {
            return new LicensingOrchestrator(new LicensingService(licensingServiceConfiguration, new HttpClient(new LoggingHttpHandler<LicensingService>(new HttpClientHandler())), true), replicationService, resolver);
        }

        public void Run()
        {
            // Blocks until RunAsync finishes. GetResult rethrows the original exception rather
            // than an AggregateException.
            RunAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task RunAsync()
        {
            // Lease commands take precedence over every other option, and the method returns
            // without printing "Exiting...".
            if (m_Options.ExecuteLicensingCommand)
            {
                var commandConfiguration = new LicensingServiceConfiguration(ServicesConfigurationFactory());
                Resolver.Context = ContextProviderFactory(commandConfiguration);
                using (var commandExecutor = new LicensingCommandExecutor(m_Output, commandConfiguration))
                {
                    await commandExecutor.Run(m_Options);
                }

                return;
            }

            // Checked only when no license files were given. If a conflict report comes back, it
            // is printed and the program stops.
            if (!m_Options.LicenseFiles.Any())
            {
                var conflictingLicenseLocations = PathProviderUtility.GetConflictingLicenseLocations();
                if (conflictingLicenseLocations != null)
                {
                    await m_Output.WriteLineAsync(conflictingLicenseLocations);
                    return;
                }
            }

            // showContext takes precedence over both entitlement flags when several are given.
            if (m_Options.ShowContext)
            {
                // Display context values
                await m_Output.WriteLineAsync($"Using {(m_Options.LicenseFiles.Any() ? "custom" : "default")} licenses at {string.Join(",", m_Options.LicenseFiles)}" );
                var resolver = m_Options.LicenseFiles.Any() ? ResolverFactory(m_Options.LicenseFiles) : this.Resolver;
                var licensingServiceConfiguration = new LicensingServiceConfiguration(ServicesConfigurationFactory());
                var contextProvider = ContextProviderFactory(licensingServiceConfiguration);
                DisplayContext(contextProvider);
            }
            else if (m_Options.ShowEntitlements || m_Options.ShowAllEntitlements)
            {
                // Display context and entitlements
                await m_Output.WriteLineAsync($"Using {(m_Options.LicenseFiles.Any() ? "custom" : "default")} licenses at {string.Join(",", m_Options.LicenseFiles)}" );
                if (!m_Options.LicenseFiles.Any())
                {
                    Resolver.Resolver = ResolverFactory(m_Options.LicenseFiles);
                }

                var resolver = m_Options.LicenseFiles.Any() ? ResolverFactory(m_Options.LicenseFiles) : this.Resolver;
                var licensingServiceConfiguration = new LicensingServiceConfiguration(ServicesConfigurationFactory());
                var contextProvider = ContextProviderFactory(licensingServiceConfiguration);
                DisplayContext(contextProvider);
                // Either entitlement flag enters this branch. ShowAllEntitlements decides whether
                // invalid groups are listed too.
                DisplayEntitlements(resolver, contextProvider, m_Options.ShowAllEntitlements);
            }
            else if (m_Options.SyncEntitlements)
            {
                var servicesConfiguration = ServicesConfigurationFactory();
                Resolver.Context = ContextProviderFactory(new LicensingServiceConfiguration(servicesConfiguration));
                using (var replicationService = ReplicationServiceFactory(servicesConfiguration))
                {
                    if (!replicationService.TryInitialize(out var errorMessage))
                    {
                        await m_Output.WriteLineAsync(errorMessage);
                        return;
                    }

                    await m_Output.WriteLineAsync(await replicationService.Replicate() ? "Entitlements synced" : "Entitlement sync failed, see the log");
                }
            }
            else
            {
                // Execute IPC services
                var servicesConfiguration = ServicesConfigurationFactory();
                var replicationService = ReplicationServiceFactory(servicesConfiguration);
                var licensingServiceConfiguration = new LicensingServiceConfiguration(servicesConfiguration);
                Resolver.Context = ContextProviderFactory(licensingServiceConfiguration);
                var clientContextConfiguration = licensingServiceConfiguration.ClientContextConfiguration;
                var auditConfiguration = new BatchedRemoteAuditServiceConfiguration(servicesConfiguration);
                using var remoteAuditService = auditConfiguration.IsValid
                    ? new BatchedRemoteAuditService(auditConfiguration, PlatformHelper.IsWindows
                        ? BatchedRemoteAuditService.DefaultWindowsUserIdentificationDataProvider
                        : context => (context.GetValue(clientContextConfiguration.UserIdentifierKey), context.GetValue(clientContextConfiguration.MachineIdentifierKey)))
                    : null;
                AuditServiceAccessor.Instance = remoteAuditService == null
                    ? new CompositeAuditService(new LoggerAuditService())
                    : new CompositeAuditService(new LoggerAuditService(), remoteAuditService);
                using ILicensingOrchestrator licensingOrchestrator = LicensingOrchestratorFactory(licensingServiceConfiguration, replicationService, Resolver);
                if (!licensingOrchestrator.TryInitialize(m_Options.LicenseFiles, out var initializeError))
                {
                    await m_Output.WriteLineAsync(initializeError);
                    return;
                }

                await m_Output.WriteLineAsync($"PipeName: {PlatformHelper.GetPipeFullPath(m_Options.NamedPipe)}");
                await m_Output.WriteLineAsync("Press Ctrl+C to exit ...");

                // The using block disposes the server on every exit path, including a failed
                // start. This releases the mutex handle.
                using (var multiClientPipeServer = new MultiClientPipeServer(m_Options.NamedPipe, new ApiPipeHandlerFactory(), licensingOrchestrator))
                {
                    Console.CancelKeyPress += (sender, args) =>
                    {
                        // Cancelling the event keeps the process from terminating, so the handler
                        // only signals ShouldExit and the normal Stop and dispose path runs.
                        args.Cancel = true;
                        ShouldExit.Set();
                    };

                    var startResult = multiClientPipeServer.Start();
                    if (!startResult.StartedSuccessfully)
                    {
                        HandleServerStartFailed(startResult.PipeAlreadyExists, startResult.MutexAlreadyAcquired);
                        return;
                    }

                    // Blocks this thread until Ctrl+C is pressed.
                    ShouldExit.WaitOne();
                    multiClientPipeServer.Stop();
                }
            }

            // Reached after the display modes and a normal pipe shutdown. It is not reached after
            // lease commands, a license conflict or a failed server start.
            await m_Output.WriteLineAsync("Exiting...");
        }

        #region display functions

        public void DisplayEntitlements(IResolver resolver, IContextProvider context, bool showAllEntitlements = false)
        {
            // A group is valid only if it passes both checks: it applies in the current context
            // and it is valid at the current UTC time.
            bool IsValid(IEntitlementGroup entitlementGroup)
            {
                return entitlementGroup.IsValidInContext(context) && entitlementGroup.IsValidAt(DateTime.UtcNow);
            }

            var groups = resolver.GetAllEntitlementGroups();

            if (!showAllEntitlements)
            {
                // This filter is deferred, so IsValid runs for each group as the loop enumerates
                // it.
                groups = groups.Where(IsValid);
            }

            foreach (var entitlementGroup in groups)
            {
                m_Output.WriteLine($"EntitlementGroupId: {entitlementGroup.EntitlementGroupId}");
                // Entitlements are listed in identifier order. Any custom data XML is re-parsed so
                // it prints indented, with each of its lines under two tabs.
                foreach (Entitlement entitlement in entitlementGroup.Entitlements.OrderBy(e => e.Identifier))
                {
                    m_Output.WriteLine($"\t{entitlement.Identifier}");
                    if (entitlement.CustomData != null)
                    {
                        var prettyXml = XElement.Parse(entitlement.CustomData.OuterXml).ToString();
                        foreach (var line in prettyXml.Split('\n'))
                        {
                            m_Output.WriteLine($"\t\t{line}");
                        }
                    }
                }

                // Only show-all mode can include invalid groups, so only there does each group get
                // a status line.
                if (showAllEntitlements)
                {
                    m_Output.WriteLine($"Status: {(IsValid(entitlementGroup) ? "Valid in current context" : "Invalid in current context")}");
                }

                m_Output.WriteLine($"Path: {entitlementGroup.Path}");
                m_Output.WriteLine();
            }
        }

        public void DisplayContext(IContextProvider contextProvider)
        {
            var dump = contextProvider.Dump();
            m_Output.WriteLine($"Using {dump.Count} context values:");
            // Keys are right-aligned to the longest key. For example, with keys "A" and "Machine",
            // "A" prints with six leading spaces. An empty dump makes Max throw
            // InvalidOperationException.
            var maxKeyLength = dump.Keys.Max(k => k.Length);
            foreach (var kvp in dump)
            {
                m_Output.WriteLine($"\t{kvp.Key.PadLeft(maxKeyLength)}\t{kvp.Value}");
            }

            m_Output.WriteLine();
        }

        private void HandleServerStartFailed(bool pipeAlreadyExists, bool mutexAlreadyAcquired)
        {
            var reason = $"Unable to serve {PlatformHelper.GetPipeFullPath(m_Options.NamedPipe)} (PipeAlreadyOpened:{pipeAlreadyExists} MutexAlreadyExists:{mutexAlreadyAcquired})";
            k_Log.Error($"Error while initializing the pipe server. {reason}");
            // The console message names both check results, so a user can tell whether the pipe,
            // the mutex or both were already held.
            m_Output.WriteLine($"Another instance of Unity.Licensing.Client is running.\n{reason}");
        }

        #endregion display functions
    }
}
