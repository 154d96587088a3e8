/*
 * Coordinates floating license leases for client sessions and keeps the shared entitlement
 * resolver in step with them. TryInitialize chooses between explicit license files, which means
 * local only, and the default paths backed by the remote licensing and replication services. Each
 * client handshake runs EnsureLicense, which borrows a lease when none is held, replicates and
 * rebuilds the resolver. Each tracked lease owns a Scheduler that renews it and reacts to the
 * server's answer. When the last session disconnects, or on Dispose, leases are returned; every
 * resolver rebuild also triggers expired license file cleanup.
 */
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Server.Shared.Contracts;
using Unity.Licensing.EntitlementResolver.License;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services
{
    internal class LicensingOrchestrator : ILicensingOrchestrator
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingOrchestrator));

        // lock for resolver as we can write from maintenance thread (delete files) or clientthread (update resolver)
        private static readonly object k_ResolverLock = new object();

        private readonly ILicensingService m_LicensingService;
        private readonly IReplicationService m_ReplicationService;
        private readonly StatefulEntitlementResolver m_ResolverContainer;

        // We keep track of active leases and their next renew moment; renewals on scheduler threads
        // and client threads use it at the same time.
        private readonly IDictionary<string, TrackedLease> m_TrackedLeasesByToken;
        // One EnsureLicense at a time, so a renewal and a handshake cannot both acquire a lease
        private readonly SemaphoreSlim m_EnsureLicenseLock = new SemaphoreSlim(1, 1);
        // We keep track of active sessions so on last session disconnect we can return the active lease
        private readonly ISet<Guid> m_ActiveSessionIds;

        /// <summary>
        /// True only when no explicit license files were given and both the licensing and
        /// replication services initialized; EnsureLicense only leases when it is set, and it is
        /// passed into every resolver build.
        /// </summary>
        private bool m_RemoteLicensingEnabled;
        /// <summary>
        /// Set by TryInitialize and invoked on every rebuild; before that it is null, and a rebuild
        /// ends in the catch in TryUpdateResolver.
        /// </summary>
        private Func<IEnumerable<string>> m_LicenseFileSource;

        /// <summary>
        /// Invoked after each resolver swap while the lock is still held; the constructor appends
        /// cleanup of the default paths, whatever the configured file source is.
        /// </summary>
        internal Action OnResolverUpdated = () => { };

        public LicensingOrchestrator(ILicensingService licensingService, IReplicationService replicationService,
            StatefulEntitlementResolver resolverContainer)
        {
            if (licensingService == null)
            {
                throw new ArgumentNullException(nameof(licensingService));
            }

            if (replicationService == null)
            {
                throw new ArgumentNullException(nameof(replicationService));
            }

            if (resolverContainer == null)
            {
                throw new ArgumentNullException(nameof(resolverContainer));
            }

            m_LicensingService = licensingService;
            m_ReplicationService = replicationService;
            m_ResolverContainer = resolverContainer;

            m_TrackedLeasesByToken = new ConcurrentDictionary<string, TrackedLease>();
            m_ActiveSessionIds = new HashSet<Guid>();

            OnResolverUpdated += () =>
            {
                ExpiredLicenseFileCleaner.Clean(PathProviderUtility.DefaultLicenseFilePaths);
            };
        }

        public bool TryInitialize(IEnumerable<string> optionsLicenseFiles, out string errorMessage)
        {
            // Explicit license files switch remote leasing off entirely; the captured sequence is
            // enumerated again on every rebuild.
            if (optionsLicenseFiles != null && optionsLicenseFiles.Any())
            {
                m_LicenseFileSource = () => optionsLicenseFiles;
                m_RemoteLicensingEnabled = false;
            }
            else
            {
                m_LicenseFileSource = () => PathProviderUtility.DefaultLicenseFilePaths;
                var initialized = m_LicensingService.TryInitialize(out errorMessage);
                if (!initialized)
                {
                    k_Log.Warn($"Licensing service disabled: {errorMessage}");
                }

                // Both services are always initialized, because the non-short-circuit & below
                // needs both results; this call overwrites the licensing service's errorMessage.
                var replicationInitialized = m_ReplicationService.TryInitialize(out errorMessage);
                if (!replicationInitialized)
                {
                    k_Log.Warn($"Licensing replication disabled: {errorMessage}");
                }

                m_RemoteLicensingEnabled = initialized & replicationInitialized;
            }

            // A resolver is built even when remote licensing is off; a failure replaces any
            // initialization message, and a successful build resets errorMessage to null.
            if (!TryUpdateResolver(out errorMessage))
            {
                return false;
            }

            // Success needs either remote leasing or a resolver already active from local files; a
            // failed remote setup plus no valid file ends in the error below.
            if (m_RemoteLicensingEnabled || m_ResolverContainer.Resolver.IsCurrentlyActive())
            {
                errorMessage = default;
                return true;
            }

            errorMessage = "Unable to find valid licenses and remote licensing service is not configured.";
            return false;
        }

        public void OnClientConnected(IPipeContext pipeContext)
        {
        }

        public void OnClientHandshakeSuccess(IPipeContext pipeContext)
        {
            // Blocks the pipe thread until leasing, replication and the rebuild finish; the
            // session is only registered afterwards, so a throwing EnsureLicense leaves it
            // untracked.
            EnsureLicense().ConfigureAwait(false).GetAwaiter().GetResult();

            lock (m_ActiveSessionIds)
            {
                m_ActiveSessionIds.Add(pipeContext.SessionId);
            }
        }

        public void OnClientDisconnected(IPipeContext pipeContext)
        {
            // Removing an unknown session id does nothing, but the count check still runs, so a
            // disconnect with no registered sessions also returns the leases. Each client has its
            // own thread, so the set is only used under its lock.
            lock (m_ActiveSessionIds)
            {
                m_ActiveSessionIds.Remove(pipeContext.SessionId);

                if (m_ActiveSessionIds.Count == 0)
                {
                    // Last session of floating license user = last client disconnected
                    k_Log.Info("Last licensing session ended. Returning floating lease");
                    ReturnActiveLeases();
                    UpdateResolver();
                }
            }
        }

        private async Task EnsureLicense()
        {
            await m_EnsureLicenseLock.WaitAsync();
            try
            {
                // Inactive leases count here too (see TrackedLease.IsActive), so no new lease is
                // requested while one is still held.
                var hasActiveLease = m_TrackedLeasesByToken.Values.Any(trackedLease => trackedLease.IsActive);

                if (m_RemoteLicensingEnabled && !hasActiveLease)
                {
                    var lease = await m_LicensingService.AcquireFloatingLease();
                    if (lease == null)
                    {
                        k_Log.Error("Unable to acquire floating license lease");
                        UpdateResolver();
                        return;
                    }

                    // This will keep track of the lease (if it's not already tracked)
                    GetOrTrackLease(lease);

                    // The resolver is only rebuilt after replication succeeds; on failure the lease
                    // stays tracked and scheduled, and the current resolver is kept.
                    var successfulReplication = await m_ReplicationService.Replicate();
                    if (successfulReplication)
                    {
                        UpdateResolver();
                    }
                }
                else
                {
                    // We need to update the resolver
                    // in case the license files changed while the only session is the current one.
                    // e.g. user sets ServiceLicensePath = someDir but the license file is not there yet.
                    UpdateResolver();
                }
            }
            finally
            {
                m_EnsureLicenseLock.Release();
            }
        }


        internal void UpdateResolver()
        {
            TryUpdateResolver(out _);
        }

        /// <summary>
        /// Maps the current license files, builds a new resolver with two callbacks into this class
        /// (is a token active, and drop a token), swaps it in and fires OnResolverUpdated, all
        /// under the static lock shared with Dispose. Any exception, including one from the cleanup
        /// handler after the swap, is logged and returned through errorMessage.
        /// </summary>
        private bool TryUpdateResolver(out string errorMessage)
        {
            errorMessage = null;
            try
            {
                lock (k_ResolverLock)
                {
                    var resolver = ResolverBuilder.BuildResolverFromMappingResult(
                        LicenseFilesMapper.MapLicenseFilesToResult(m_LicenseFileSource(), false),
                        m_RemoteLicensingEnabled,
                        token => GetOrTrackLeaseFromToken(token).IsActive,
                        RemoveTrackedLease);
                    m_ResolverContainer.Resolver = resolver;
                    OnResolverUpdated();
                }
            }
            catch (Exception exception)
            {
                errorMessage = $"An error occurred while updating resolvers: {exception.Message}";
                k_Log.Error(errorMessage, exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tokens the resolver asks about but that are not tracked are recorded as Stopped with the
        /// given renew time (MinValue by default), so they report inactive and get no scheduler.
        /// </summary>
        private TrackedLease GetOrTrackLeaseFromToken(string leaseToken, DateTime? nextRenew = null)
        {
            if (m_TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
            {
                return trackedLease;
            }

            return GetOrTrackLease(new LicenseLease(LicenseLeaseState.Stopped, leaseToken, nextRenew ?? DateTime.MinValue));
        }

        private TrackedLease GetOrTrackLease(LicenseLease lease)
        {
            var leaseToken = lease.LeaseToken;
            if (m_TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
            {
                // Only a Stopped entry is revived; the stored Lease object is kept, so
                // ScheduleRenew below works from its original ExpirationTime, not the incoming
                // lease's.
                if (trackedLease.TrackingState == LicenseLeaseState.Stopped && lease.State != LicenseLeaseState.Stopped)
                {
                    // This lease was previously inactive but it is now becoming active
                    // This could happen if we shutdown and quickly restart
                    trackedLease.TrackingState = lease.State;
                    ScheduleRenew(trackedLease);
                }

                return trackedLease;
            }

            var newTrackedLease = new TrackedLease(lease);
            m_TrackedLeasesByToken.Add(leaseToken, newTrackedLease);

            ScheduleRenew(newTrackedLease);

            return newTrackedLease;
        }

        private void ScheduleRenew(TrackedLease trackedLease)
        {
            if (!trackedLease.IsActive)
            {
                return;
            }

            // Example: a lease that expires 40 minutes from now is first renewed after 30 minutes.
            var dueTime = ComputeNextRenewTime(trackedLease.Lease.ExpirationTime);
            trackedLease.Scheduler = new Scheduler($"LeaseRenewal.{trackedLease.Lease.LeaseToken}",
                async () => await RenewLease(trackedLease), dueTime);
            k_Log.Info($"Scheduling lease renew for token: {trackedLease.Lease.LeaseToken}");
        }

        private void RemoveTrackedLease(string leaseToken)
        {
            // Passed to the resolver as its removal callback; unknown tokens are ignored, and the
            // lease is not released on the server.
            if (!m_TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
            {
                return;
            }

            trackedLease.Scheduler?.Dispose();
            m_TrackedLeasesByToken.Remove(leaseToken);
            k_Log.Info($"Removed inactive floating lease token from renew scheduler: {leaseToken}");
        }

        /// <summary>
        /// Runs as the scheduler's tick and returns the delay until the next tick. Example: a null
        /// reply becomes Error and retries in one minute, while Active or Inactive replies renew at
        /// 75% of the new remaining time.
        /// </summary>
        private async Task<TimeSpan> RenewLease(TrackedLease trackedLease)
        {
            var leaseResult = await m_LicensingService.RenewFloatingLease(trackedLease.Lease.LeaseToken);
            trackedLease.TrackingState = leaseResult?.State ?? LicenseLeaseState.Error;
            switch (trackedLease.TrackingState)
            {
                case LicenseLeaseState.Error:
                    // In case of error, we retry to renew in 1 minute
                    return TimeSpan.FromMinutes(1);
                // We keep the lease for the next renew
                case LicenseLeaseState.Active:
                case LicenseLeaseState.Inactive:
                    // leaseResult is non-null here, since a null result was already turned into
                    // Error above.
                    return ComputeNextRenewTime(leaseResult.ExpirationTime);
                // Lease no longer active, we need to acquire a new lease
                case LicenseLeaseState.Stopped:
                    // The stopped lease is replaced through EnsureLicense, which only acquires a
                    // new one when no other tracked lease is still active; the stopped entry
                    // itself stays tracked.
                    await EnsureLicense();
                    // We don't want to renew this lease again, so we stop the scheduler
                    return Scheduler.Never;
                default:
                    return Scheduler.Never;
            }
        }

        /// <summary>
        /// Disposes every scheduler, then releases all non-Stopped leases, Error ones included, in
        /// parallel and blocks until each finishes; the entries stay in the dictionary with their
        /// new state.
        /// </summary>
        private void ReturnActiveLeases()
        {
            var returnTasks = new List<Task>();
            foreach (var trackedLease in m_TrackedLeasesByToken.Values)
            {
                trackedLease.Scheduler?.Dispose();
                if (trackedLease.TrackingState != LicenseLeaseState.Stopped)
                {
                    returnTasks.Add(ReturnLease(trackedLease));
                }
            }

            Task.WhenAll(returnTasks).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private async Task ReturnLease(TrackedLease trackedLease)
        {
            var leaseToken = trackedLease.Lease.LeaseToken;
            
            var successfulReturn = await m_LicensingService.ReleaseFloatingLease(leaseToken);
            if (successfulReturn)
            {
                trackedLease.TrackingState = LicenseLeaseState.Stopped;
                k_Log.Info($"Successfully returned floating license lease {leaseToken} to server");
            }
            else
            {
                // A failed release marks the lease Error, so a later ReturnActiveLeases tries to
                // release it again.
                trackedLease.TrackingState = LicenseLeaseState.Error;
                k_Log.Error($"An error occured while returning floating license lease {leaseToken} to server");
            }

            trackedLease.Scheduler?.Dispose();
        }

        private static TimeSpan ComputeNextRenewTime(DateTime expiration)
        {
            var now = DateTime.UtcNow;
            if (expiration <= now)
            {
                return TimeSpan.Zero;
            }

            // We want to renew between t = time to half life and time when lease expires
            var duration = expiration - now;
            // Three quarters of the remaining time; for example, 20 minutes left gives a 15-minute
            // wait, and an expired lease is renewed at once.
            var due = duration.TotalMilliseconds * 0.75;
            return TimeSpan.FromMilliseconds(due);
        }

        public void Dispose()
        {
            // Takes the resolver lock so that no rebuild runs while leases are returned and the
            // service is disposed.
            lock (k_ResolverLock)
            {
                ReturnActiveLeases();
                m_LicensingService?.Dispose();
            }
        }

        /// <summary>
        /// Pairs a lease with a mutable tracking state, which departs from Lease.State after
        /// renewals and returns, and with the scheduler that renews it.
        /// </summary>
        private class TrackedLease
        {
            public TrackedLease(LicenseLease lease)
            {
                Lease = lease;
                TrackingState = lease.State;
            }

            public LicenseLease Lease { get; }

            public LicenseLeaseState TrackingState { get; set; }

            public Scheduler Scheduler { get; set; }

            /// <summary>
            /// Inactive counts as held: it is kept, renewed and treated as a current lease, while
            /// Stopped and Error are not.
            /// </summary>
            public bool IsActive => TrackingState == LicenseLeaseState.Active ||
                                    TrackingState == LicenseLeaseState.Inactive;
        }
    }
}
