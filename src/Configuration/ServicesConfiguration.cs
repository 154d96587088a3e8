/*
 * Holds the service settings as two JSON objects, one read from a local file and one downloaded
 * from a remote address, and answers key lookups from them with remote values taking precedence.
 * The local file may name the remote base address. A successful download is written to a cache
 * file, and when the download fails that cache is read instead. Initialize must run first: it does
 * the first load, marks the object ready, then arms a timer that repeats the load every polling
 * period. A reader-writer lock lets lookups run in parallel while each reload swaps both objects
 * at once, and ConfigurationUpdated fires after every reload.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    public class ServicesConfiguration : IServicesConfiguration
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ServicesConfiguration));
        
        /// <summary>
        /// Used when the settings hold no polling period, or hold one that TimeSpan.TryParse
        /// rejects.
        /// </summary>
        internal static readonly TimeSpan DefaultPollingPeriod = TimeSpan.FromHours(1);

        /// <summary>
        /// JSON key in the local file that supplies the remote base address; only
        /// FindValidServiceConfigBaseUri reads it.
        /// </summary>
        internal static readonly string ServicesConfigBaseUrlJsonPropertyName = "servicesConfigBaseUrl";
        /// <summary>
        /// JSON key for the reload interval, read once when polling starts; a value such as
        /// "00:30:00" parses to 30 minutes.
        /// </summary>
        internal static readonly string ConfigurationPollingPeriodJsonPropertyName = "configurationPollingPeriod";
        
        /// <summary>
        /// Base address used whenever the local file is missing, cannot be parsed, or lacks a
        /// usable servicesConfigBaseUrl value.
        /// </summary>
        internal static readonly Uri DefaultServicesConfigBaseUri = new Uri("https://cdn.example/config/");

        /// <summary>
        /// Null when the local file is missing or is not a JSON object; it is replaced only under
        /// the write lock.
        /// </summary>
        internal JObject LocalJsonConfiguration { get; set; }

        /// <summary>
        /// Null when both the download and the cache read fail; every lookup checks it before the
        /// local object.
        /// </summary>
        internal JObject RemoteJsonConfiguration { get; set; }

        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check. Handlers run on
        /// whichever thread did the reload, which for polling is a timer thread.
        /// </summary>
        internal event Action ConfigurationUpdated = () => { };

        /// <summary>
        /// Created with no due time, so it fires nothing until StartPeriodicPolling calls Change.
        /// </summary>
        private readonly Timer m_PeriodicPollingTimer;
        private readonly ReaderWriterLockSlim m_ConfigLock = new ReaderWriterLockSlim();
        
        /// <summary>
        /// Set only after the first load, so lookups made before that throw instead of reading null
        /// objects.
        /// </summary>
        private bool m_IsInitialized;
        private bool m_IsDisposed;
        
        public ServicesConfiguration()
        {
            m_PeriodicPollingTimer = new Timer(OnPollingTimer);
        }

        /// <summary>
        /// If this is the first time it's being called, it loads configuration from disk, then remote source.
        /// It then loads the configurable period and starts polling.
        /// </summary>
        public void Initialize()
        {
            CheckDisposed();
            
            LoadConfigurations();
            
            // This must come before StartPeriodicPolling, which reads the period through
            // TryGetConfiguration and would otherwise throw InvalidOperationException.
            m_IsInitialized = true;
            
            StartPeriodicPolling();
        }

        /// <summary>
        /// Arms the timer from the settings just loaded. An absent key, a value that cannot become
        /// a string, or a string TimeSpan.TryParse rejects all fall back to DefaultPollingPeriod.
        /// </summary>
        private void StartPeriodicPolling()
        {
            // we don't need to support change pollingPeriod without restarting the app
            if (!TryGetConfiguration(ConfigurationPollingPeriodJsonPropertyName, out string period) ||
                !TimeSpan.TryParse(period, out var pollingPeriod))
            {
                pollingPeriod = DefaultPollingPeriod;
            }
            
            // Lets do the polling every pollingPeriod since this one will load it at first run
            m_PeriodicPollingTimer.Change(pollingPeriod, pollingPeriod);
        }

        /// <summary>
        /// Timer callback. Before initialization or after disposal it returns quietly instead of
        /// throwing, since nothing on the timer thread would catch an exception. A local file that
        /// cannot be read keeps the previous values until the next poll, and a Dispose that lands
        /// during the reload ends it quietly.
        /// </summary>
        private void OnPollingTimer(object o)
        {
            if (!m_IsInitialized || m_IsDisposed)
            {
                return;
            }
            
            try
            {
                LoadConfigurations();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                k_Log.Warn($"Unable to read local configuration at {UnityPaths.ServicesConfigurationFile}, keeping the previous values.", e);
            }
            catch (ObjectDisposedException) when (m_IsDisposed)
            {
            }
        }

        /// <summary>
        /// Looks up a top-level key, first in the remote object and then in the local one, and
        /// converts its token with ToObject&lt;T&gt;. A key present remotely hides the local entry
        /// even when the remote value fails to convert: the JsonSerializationException is logged
        /// and false is returned without trying the local value. Other conversion exceptions
        /// propagate after the read lock is released. Throws ObjectDisposedException after Dispose
        /// and InvalidOperationException before Initialize.
        /// </summary>
        public bool TryGetConfiguration<T>(string key, out T value)
        {
            CheckDisposed();
            
            if (!m_IsInitialized)
            {
                throw new InvalidOperationException($"Configuration is not initalized. Make sure to call {nameof(Initialize)} method before trying to access configuration");
            }
            
            // The read lock keeps a reload from swapping the objects between the remote check and
            // the local check.
            m_ConfigLock.EnterReadLock();
            try
            {
                JToken token;
                if ((RemoteJsonConfiguration != null &&
                     RemoteJsonConfiguration.TryGetValue(key, out token)) ||
                    ((LocalJsonConfiguration != null &&
                      LocalJsonConfiguration.TryGetValue(key, out token))))
                {
                    try
                    {
                        value = token.ToObject<T>();
                        return true;
                    }
                    catch (JsonSerializationException je)
                    {
                        k_Log.Warn($"Unable to read configuration value '{token}' for key '{key}' to specified type '{typeof(T)}'. Exception: {je}");
                    }
                }
            }
            finally
            {
                m_ConfigLock.ExitReadLock();
            }

            // Reached when neither object has the key or when the conversion failed.
            value = default;
            return false;
        }

        /// <summary>
        /// Returns defaultValue only when the lookup returns false; before Initialize it still
        /// throws rather than returning the default.
        /// </summary>
        public T GetConfigurationOrDefault<T>(string key, T defaultValue)
        {
            CheckDisposed();
            return TryGetConfiguration(key, out T value) ? value : defaultValue;
        }

        /// <summary>
        /// Loads both sources outside the lock so slow file or network work does not block readers,
        /// then swaps both references together under the write lock. Null results are stored as
        /// they are, so a reload during an outage with no cache clears the remote values.
        /// </summary>
        private void LoadConfigurations()
        {
            if (m_IsDisposed)
            {
                return;
            }

            var localConfig = ServiceConfigurationLoader.LoadLocalConfiguration(out var serviceConfigUri);
            var remoteConfig = ServiceConfigurationLoader.LoadRemoteConfiguration(serviceConfigUri);

            m_ConfigLock.EnterWriteLock();
            try
            {
                LocalJsonConfiguration = localConfig;
                RemoteJsonConfiguration = remoteConfig;
            }
            finally
            {
                m_ConfigLock.ExitWriteLock();
                // Raised after the write lock is released, so a handler can call
                // TryGetConfiguration. It is raised even when the load stored null in both
                // objects.
                ConfigurationUpdated();
            }
        }

        /// <summary>
        /// Marks the object disposed so later public calls throw and pending timer callbacks
        /// return, then releases the lock and stops and disposes the timer.
        /// </summary>
        public void Dispose()
        {
            m_IsDisposed = true;
            m_ConfigLock.Dispose();
            m_PeriodicPollingTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            m_PeriodicPollingTimer?.Dispose();
        }
        
        /// <summary>
        /// Guard at the start of Initialize and of each public lookup.
        /// </summary>
        private void CheckDisposed()
        {
            if (m_IsDisposed)
            {
                throw new ObjectDisposedException(nameof(ServicesConfiguration));
            }
        }

        /// <summary>
        /// Static helpers that do the file and network work for one load; a source they cannot read
        /// comes back as null, and the reason is logged.
        /// </summary>
        internal static class ServiceConfigurationLoader
        {
            private static readonly ILog k_Log = LogManager.GetLogger(typeof(ServiceConfigurationLoader));
            
            /// <summary>
            /// Returns the parsed local object, or null if the file is missing or is not a JSON
            /// object. It always sets servicesConfigBaseUri: to the file's valid URL when it has
            /// one, and otherwise to the default.
            /// </summary>
            internal static JObject LoadLocalConfiguration(out Uri servicesConfigBaseUri)
            {
                // start with the default values
                servicesConfigBaseUri = DefaultServicesConfigBaseUri;
                
                if (!File.Exists(UnityPaths.ServicesConfigurationFile))
                {
                    return null;
                }

                // Only JSON errors below are caught; an I/O error from this read reaches the
                // caller (Initialize, or the polling timer, which logs it).
                var localConfigContent = File.ReadAllText(UnityPaths.ServicesConfigurationFile);

                try
                {
                    var localConfig = JObject.Parse(localConfigContent);

                    // An invalid URL does not reject the file; the rest of the local settings are
                    // still returned, with the default base address.
                    var configBaseUri = FindValidServiceConfigBaseUri(localConfig);
                    if (configBaseUri != null)
                    {
                        servicesConfigBaseUri = configBaseUri;
                    }

                    return localConfig;
                }
                catch (JsonException je)
                {
                    k_Log.Warn($"Unable to deserialize local configuration at {UnityPaths.ServicesConfigurationFile}. Exception: {je}");
                }

                return null;
            }

            /// <summary>
            /// Prefers a fresh download and caches it. On any download or parse failure it falls
            /// back to the last cached copy, which may be null.
            /// </summary>
            internal static JObject LoadRemoteConfiguration(Uri serviceConfigUri)
            {
                if (TryDownloadRemoteConfiguration(serviceConfigUri, out var remoteJsonConfiguration))
                {
                    // now that we're succesfully download the configuration (i.e. client isn't offline)
                    // save the configuration to disk to serve as fallback (cached)
                    CacheRemoteConfiguration(remoteJsonConfiguration);
                }
                else
                {
                    // offline, lets see if we have a cached remote configuration
                    remoteJsonConfiguration = TryLoadCachedRemoteConfiguration();
                }

                return remoteJsonConfiguration;
            }

            /// <summary>
            /// Fetches the configuration for the current environment with a GET and parses the body
            /// as a JSON object. Returns false, with a null result and a logged warning, when the
            /// body is not a JSON object and on any network error or HTTP error status.
            /// </summary>
            internal static bool TryDownloadRemoteConfiguration(Uri serviceConfigBaseUri, out JObject remoteJsonConfiguration)
            {
                // configuration that corresponds to this client's running environment (i.e. dev/production)
                var serviceEnvConfigUri =
                    new Uri(serviceConfigBaseUri,
                        $"{serviceConfigBaseUri.AbsolutePath.TrimEnd('/')}/{PlatformHelper.CurrentEnvironment}");

                try
                {
                    var request = WebRequest.Create(serviceEnvConfigUri);
                    request.Method = "GET";

                    using (var httpResponse = request.GetResponse())
                    {
                        using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            var remoteConfigContent = reader.ReadToEnd();
                            remoteJsonConfiguration = JObject.Parse(remoteConfigContent);
                            return true;
                        }
                    }
                }
                catch (JsonException je)
                {
                    k_Log.Warn($"Unable to deserialize remote configuration. Exception: {je}");
                    remoteJsonConfiguration = null;
                    return false;
                }
                catch (Exception e)
                {
                    k_Log.Warn($"Unable to download configuration from remote source located at: {serviceEnvConfigUri}. Exception: {e}");
                    remoteJsonConfiguration = null;
                    return false;
                }
            }

            /// <summary>
            /// Writes the object as indented JSON, creating the cache directory if needed;
            /// FileMode.Create truncates any previous copy. Failures are only logged, so the
            /// downloaded object is still used for this load.
            /// </summary>
            internal static void CacheRemoteConfiguration(JObject remoteJsonConfiguration)
            {
                try
                {
                    var remoteConfigDirInfo = new FileInfo(UnityPaths.CachedRemoteServicesConfigurationFile).Directory;
                    if (!remoteConfigDirInfo.Exists)
                    {
                        remoteConfigDirInfo.Create();
                    }

                    // overwrite the file with the remote configuration
                    using (var stream = File.Open(UnityPaths.CachedRemoteServicesConfigurationFile, 
                        FileMode.Create, 
                        FileAccess.Write))
                    using (var sw = new StreamWriter(stream))
                    using (var jw = new JsonTextWriter(sw) {Formatting = Formatting.Indented})
                    {
                        remoteJsonConfiguration.WriteTo(jw);
                    }
                }
                catch (Exception e)
                {
                    k_Log.Warn($"Unable to cache remote configuration locally. Expected path: {UnityPaths.CachedRemoteServicesConfigurationFile}", e);
                }
            }

            /// <summary>
            /// Returns the cached object, or null if the file is absent or unreadable, or if its
            /// root is not a JSON object, which the as cast turns into null.
            /// </summary>
            internal static JObject TryLoadCachedRemoteConfiguration()
            {
                try
                {
                    if (File.Exists(UnityPaths.CachedRemoteServicesConfigurationFile))
                    {
                        using (var stream = File.Open(UnityPaths.CachedRemoteServicesConfigurationFile,
                            FileMode.Open))
                        using (var sr = new StreamReader(stream))
                        using (var jr = new JsonTextReader(sr))
                        {
                            return JToken.ReadFrom(jr) as JObject;
                        }
                    }
                }
                catch (Exception e)
                {
                    k_Log.Warn($"Unable to deserialize cached remote configuration at {UnityPaths.CachedRemoteServicesConfigurationFile}.", e);
                }

                return null;
            }

            /// <summary>
            /// Returns the servicesConfigBaseUrl value as a Uri that ends in a slash. Returns null
            /// if the key is missing, the value cannot be built into a URI, or the result is not
            /// well formed; any exception counts as invalid.
            /// </summary>
            private static Uri FindValidServiceConfigBaseUri(JObject localJsonConfiguration)
            {
                // local config doesn't define the base service url - possibly old format, we'll use default
                if (!localJsonConfiguration.TryGetValue(ServicesConfigBaseUrlJsonPropertyName, out JToken uriToken))
                {
                    return null;
                }

                try
                {
                    var serviceConfigBaseUriBuilder = new UriBuilder(uriToken.Value<string>());
                    // Appends a slash when missing, so a path of /cfg becomes /cfg/.
                    if (!serviceConfigBaseUriBuilder.ToString().EndsWith("/"))
                    {
                        serviceConfigBaseUriBuilder.Path += "/";
                    }
                    
                    if (!serviceConfigBaseUriBuilder.Uri.IsWellFormedOriginalString())
                    {
                        return null;
                    }

                    return serviceConfigBaseUriBuilder.Uri;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
