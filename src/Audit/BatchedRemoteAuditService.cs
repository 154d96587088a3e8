/*
 * Collects entitlement audits into batches, one user/machine identity per batch, and posts each
 * batch as JSON to a remote endpoint. A timer started in the constructor flushes the pending
 * audits every PeriodicPostPeriod. A batch is also flushed when it reaches MaxBatchSize and
 * whenever the user/machine pair changes, so each posted batch carries a single identity in its
 * ClientContext. The nested publisher owns the pending list and the HttpClient. A failed post is
 * logged and its audits are dropped, and Dispose stops the timer before flushing what remains.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Server.Shared.Contracts;
using Newtonsoft.Json;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Client.Audit
{
    public class BatchedRemoteAuditService : IAuditService, IDisposable
    {
        private readonly IBatchedRemoteAuditServiceConfiguration m_Configuration;
        private readonly UserIdentificationDataProvider m_UserIdentificationDataProvider;

        private readonly BatchAuditPublisher m_BatchAuditPublisher;
        private readonly Timer m_Timer;

        /// <summary>
        /// Wraps the given handler, or a new HttpClientHandler when none is passed, in a
        /// LoggingHttpHandler, so every audit post goes through that logging layer.
        /// </summary>
        public BatchedRemoteAuditService(IBatchedRemoteAuditServiceConfiguration configuration, UserIdentificationDataProvider userIdentificationDataProvider, HttpMessageHandler httpMessageHandler = null)
        {
            m_Configuration = configuration;
            m_UserIdentificationDataProvider = userIdentificationDataProvider;

            m_BatchAuditPublisher = new BatchAuditPublisher(
                new HttpClient(new LoggingHttpHandler<BatchedRemoteAuditService>(httpMessageHandler ?? new HttpClientHandler())),
                configuration.RemoteUri);
            // Due time and period are the same, so with the default 10 seconds the first flush
            // happens 10 seconds after construction and then every 10 seconds.
            m_Timer = new Timer(OnTick, null, configuration.PeriodicPostPeriod, configuration.PeriodicPostPeriod);
        }

        public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
        {
            // Resolving the identity can throw, as the Windows default does for missing keys; the
            // exception leaves this method before anything is enqueued.
            var userIdentificationData = m_UserIdentificationDataProvider.Invoke(context);

            var count = m_BatchAuditPublisher.EnqueueEntitlement(userIdentificationData, context.ContextId, pipeContext, requestedEntitlement, hasBeenGranted, entitlementGroupId);
            // The count is compared for equality, so with a MaxBatchSize of 100 the 100th queued
            // audit triggers the post.
            if(count == m_Configuration.MaxBatchSize)
            {
                m_BatchAuditPublisher.PostQueue();
            }
        }

        /// <summary>
        /// Reads the user from "ActiveDirectoryUser" and the machine from "Legacy.MachineBinding2"
        /// in the context, and throws KeyNotFoundException naming whichever key is absent.
        /// </summary>
        public static (string, string) DefaultWindowsUserIdentificationDataProvider(IContextProvider context)
        {
            if (!context.TryGetValue("ActiveDirectoryUser", out var userId))
            {
                throw new KeyNotFoundException("Key 'ActiveDirectoryUser' not found in context");
            }
            if (!context.TryGetValue("Legacy.MachineBinding2", out var machineId))
            {
                throw new KeyNotFoundException("Key 'Legacy.MachineBinding2' not found in context");
            }

            return (userId, machineId);
        }

        /// <summary>
        /// Timer callback; the state argument is not used. It returns once its post is done.
        /// </summary>
        internal void OnTick(object obj)
        {
            m_BatchAuditPublisher.PostQueue().Wait();
        }

        /// <summary>
        /// The timer is disposed first and a tick that is still posting is waited for, then the
        /// publisher flushes the remaining audits.
        /// </summary>
        public void Dispose()
        {
            using (var ticksDone = new ManualResetEvent(false))
            {
                m_Timer.Dispose(ticksDone);
                ticksDone.WaitOne();
            }
            m_BatchAuditPublisher.Dispose();
        }

        private class BatchAuditPublisher : IDisposable
        {
            private static readonly ILog k_Log = LogManager.GetLogger(typeof(BatchAuditPublisher));

            private readonly HttpClient m_HttpClient;
            private readonly Uri m_RemoteUri;

            private readonly object m_Lock = new object();
            /// <summary>
            /// Identity shared by every audit in m_Batch; it starts as the default (null, null)
            /// tuple, so the first enqueue usually switches identity after an empty flush that
            /// sends nothing.
            /// </summary>
            private (string UserIdentifier, string MachineIdentifier) m_CurrentClientContext;
            private readonly List<EntitlementAudit> m_Batch = new List<EntitlementAudit>();
            /// <summary>
            /// Once set, EnqueueEntitlement returns 0, which never matches a positive MaxBatchSize,
            /// so no size-triggered post follows.
            /// </summary>
            private bool m_Disposing = false;

            public BatchAuditPublisher(HttpClient httpClient, Uri remoteUri)
            {
                m_HttpClient = httpClient;
                m_RemoteUri = remoteUri;
            }

            public int EnqueueEntitlement((string UserIdentifier, string MachineIdentifier) userIdentificationData, Guid contextId, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
            {
                if(m_Disposing)
                {
                    return 0;
                }

                // The lock keeps a flush on the timer thread from taking the list or the identity
                // half way through this enqueue.
                lock (m_Lock)
                {
                    // Tuple equality compares both strings case-sensitively; a change flushes the
                    // previous identity's audits before switching, so batches never mix users or
                    // machines.
                    if (!m_CurrentClientContext.Equals(userIdentificationData))
                    {
                        PostQueue();
                        m_CurrentClientContext = userIdentificationData;
                    }

                    var entitlement = new EntitlementAudit()
                    {
                        AuditTimestampUtc = DateTime.UtcNow,
                        ContextId = contextId.ToString(),
                        SessionId = pipeContext.SessionId.ToString(),
                        ProtocolVersion = pipeContext.ProtocolVersion,
                        UserAgent = pipeContext.UserAgent,
                        Entitlement = requestedEntitlement,
                        HasBeenGranted = hasBeenGranted,
                        EntitlementGroupId = entitlementGroupId
                    };
                    m_Batch.Add(entitlement);

                    // The returned size lets the caller decide when to flush.
                    return m_Batch.Count;
                }
            }

            /// <summary>
            /// Takes a snapshot of the pending list and clears it under the lock, so the HTTP post
            /// runs outside the lock; an empty list sends no request.
            /// </summary>
            public async Task PostQueue()
            {
                var batch = new EntitlementAuditBatch();
                lock(m_Lock)
                {
                    if (m_Batch.Count == 0)
                    {
                        return;
                    }

                    batch.ContextInfo = new ClientContext("USER_IDENTIFIER", m_CurrentClientContext.UserIdentifier, "MACHINE_IDENTIFIER", m_CurrentClientContext.MachineIdentifier);
                    batch.Audits = m_Batch.ToArray();
                    m_Batch.Clear();
                }

                try
                {
                    // Because the list was already cleared, an exception here loses this snapshot;
                    // it is only logged.
                    await m_HttpClient.PostAsync(
                        m_RemoteUri,
                        new StringContent(
                            JsonConvert.SerializeObject(batch),
                            Encoding.UTF8,
                            "application/json"));
                }
                catch(Exception e)
                {
                    k_Log.Error("Exception caught while trying to publish entitlement batch to server, discarding this batch", e);
                }
            }

            /// <summary>
            /// Marks the publisher as disposing and posts the remaining audits; the caller returns,
            /// and the HttpClient is disposed, only after that post finishes.
            /// </summary>
            public void Dispose()
            {
                m_Disposing = true;
                PostQueue().GetAwaiter().GetResult();
                m_HttpClient.Dispose();
            }
        }
    }
}
