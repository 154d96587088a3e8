/*
 * Sends the current entitlement context to the license server's sync endpoint and unpacks the zip
 * archive it returns into the configured target folder. TryInitialize must run first: it validates
 * the configuration and sets the HttpClient base address that the relative sync route depends on.
 * Replicate takes a snapshot of the context and posts it. It skips extraction when the response is
 * no newer than the last one applied, and otherwise extracts the entries through
 * UncompressZipArchive. The timestamp of the last successful extraction is the only state kept
 * between calls, and failures are logged and reported as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Replication
{
    internal class ReplicationService : IReplicationService
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ReplicationService));

        private readonly ReplicationServiceConfiguration m_ReplicationConfiguration;
        private readonly HttpClient m_HttpClient;

        /// <summary>
        /// Starts at the default DateTimeOffset value, so the first sync that reaches the
        /// comparison extracts its archive; it changes only after an extraction succeeds.
        /// </summary>
        private DateTimeOffset m_LastResponseTimestamp;

        public ReplicationService(ReplicationServiceConfiguration replicationConfiguration, HttpMessageHandler httpMessageHandler = null)
        {
            m_ReplicationConfiguration = replicationConfiguration;
            // Requests pass through the logging handler first; a caller-supplied handler replaces
            // the default HttpClientHandler underneath it.
            m_HttpClient = new HttpClient(new LoggingHttpHandler<ReplicationService>(httpMessageHandler ?? new HttpClientHandler()));
        }

        public bool TryInitialize(out string errorMessage)
        {
            errorMessage = null;

            if (!m_ReplicationConfiguration.IsValid(out errorMessage))
            {
                return false;
            }

            // Without this base address the relative sync route cannot be resolved and the post in
            // Replicate fails.
            m_HttpClient.BaseAddress = m_ReplicationConfiguration.LicenseServiceBaseUrl;

            return true;
        }

        public async Task<bool> Replicate()
        {
            var context = StatefulEntitlementResolver.Instance.Context;
            var entries = new Dictionary<string, string>();
            // Keys whose lookup fails are left out, so the snapshot holds only entries that could
            // be read.
            foreach (var key in context.Keys)
            {
                if(context.TryGetValue(key, out var value))
                {
                    entries[key] = value;
                }
            }
            
            var clientContext = new ClientContext(
                m_ReplicationConfiguration.ClientContextConfiguration.UserIdentifierKey,
                m_ReplicationConfiguration.ClientContextConfiguration.MachineIdentifierKey,
                entries);

            // The payload is serialized before the validity check so that an invalid context can
            // be written to the log exactly as it would have been sent.
            var request = JsonConvert.SerializeObject(clientContext);
            if(!clientContext.IsValid)
            {
                k_Log.Error($"Unable to replicate due to invalid client context: {request}");
                return false;
            }

            var content = new StringContent(request, Encoding.UTF8, "application/json");

            var syncRoute = "/v1/license/sync";
            k_Log.Info($"Syncing entitlements from {syncRoute}");
            var timer = Stopwatch.StartNew();
            HttpResponseMessage response;
            try
            {
                // Transport failures, including a missing base address, are caught here and end
                // the sync with false.
                response = await m_HttpClient.PostAsync(syncRoute, content);
            }
            catch (Exception e)
            {
                k_Log.Error($"Exception caught while trying to sync license files, replication failed", e);
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = string.Empty;
                if (response.Content != null)
                {
                    errorMessage = ": " + (await response.Content.ReadAsStringAsync());
                }

                k_Log.Error($"Error while sending request to {syncRoute} ({response.StatusCode}){errorMessage}");
                return false;
            }

            if (response.Content == null)
            {
                k_Log.Error($"Error while reading response from {syncRoute} ({response.StatusCode}). No content found in the response");
                return false;
            }

            // A response without a Last-Modified header falls back to the current time, which
            // normally compares as newer than the stored value and so leads to extraction.
            var lastModifiedTimestampFromResponse = response.Content.Headers.LastModified ?? DateTime.UtcNow;

            // No response entitlements were either removed or added, we can exit early
            if (lastModifiedTimestampFromResponse <= m_LastResponseTimestamp)
            {
                k_Log.Info($"Entitlements not modified since: {m_LastResponseTimestamp:O}");
                return false;
            }

            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                try
                {
                    await UncompressZipArchive(contentStream, m_ReplicationConfiguration.TargetPath);
                }
                catch (Exception e)
                {
                    k_Log.Error($"Error while un-compressing the response from {syncRoute}", e);
                    return false;
                }

                // Set only after extraction succeeds, so a failed extraction leaves the old
                // timestamp and the same server content is extracted again on the next call.
                m_LastResponseTimestamp = lastModifiedTimestampFromResponse;
                k_Log.Info($"Successfully synced entitlements from {syncRoute} in {timer.Elapsed.TotalSeconds} seconds");
                return true;
            }
        }

        /// <summary>
        /// Extracts into destination, creating it if needed; any exception from the archive reader
        /// or the file writes propagates to Replicate, which logs it and returns false.
        /// </summary>
        private static async Task UncompressZipArchive(Stream contentStream, string destination)
        {
            k_Log.Info($"Extracting reponse content to {destination}");

            // Create target path if it doesn't exists
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            var destinationRoot = Path.GetFullPath(destination);
            // The trailing separator stops sibling folders from passing the prefix test: with
            // destination /home/u/licenses the root becomes /home/u/licenses/, so an entry
            // resolving to /home/u/licenses2/a.xml is rejected.
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            using (var zipArchive = new ZipArchive(contentStream, ZipArchiveMode.Read))
            {
                var entryCount = zipArchive.Entries.Count;
                var extractedCount = 0;

                foreach (var entry in zipArchive.Entries)
                {
                    // GetFullPath collapses ".." segments, so an entry named ../x.xml resolves to
                    // /home/u/x.xml, fails the check below and is skipped.
                    var entryFullPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));

                    if (!entryFullPath.StartsWith(destinationRoot, StringComparison.Ordinal))
                    {
                        k_Log.Warn($"Skipping zip archive entry {entry.FullName}: it resolves outside of {destination}");
                        continue;
                    }

                    // Entries with an empty Name are directory entries; a missing directory is
                    // created, an existing one is kept, and no data is copied.
                    if (entry.Name == string.Empty)
                    {
                        if (!Directory.Exists(entryFullPath))
                        {
                            Directory.CreateDirectory(entryFullPath);
                        }
                        continue;
                    }

                    using (var entryStream = entry.Open())
                    using (var fileStream = new FileStream(entryFullPath, FileMode.Create))
                    {
                        await entryStream.CopyToAsync(fileStream);
                        // extractedCount counts copied files only, so directory entries make the
                        // final number lower than entryCount.
                        k_Log.Info($"Extracted file {++extractedCount} of {entryCount} from zip archive/{entry.FullName} to {entryFullPath}");
                    }
                }
            }
        }

        public void Dispose()
        {
            // The client also disposes the logging handler passed to it in the constructor.
            m_HttpClient.Dispose();
        }
    }
}
