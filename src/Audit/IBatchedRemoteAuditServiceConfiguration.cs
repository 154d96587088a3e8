/*
 * Settings the batched remote audit service needs: endpoint, flush size, timer period, and a
 * validity flag.
 */
using System;

namespace Unity.Licensing.Client.Audit
{
    public interface IBatchedRemoteAuditServiceConfiguration
    {
        bool IsValid { get; }
        Uri RemoteUri { get; }
        int MaxBatchSize { get; }
        TimeSpan PeriodicPostPeriod { get; }
    }
}
