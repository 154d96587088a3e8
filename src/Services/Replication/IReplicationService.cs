/*
 * Replicate runs asynchronously and reports success as a bool; TryInitialize returns false and
 * gives an error message on failure.
 */
using System;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// Service that exchanges licenses with a server.
    /// </summary>
    public interface IReplicationService : IDisposable
    {
        Task<bool> Replicate();
        bool TryInitialize(out string errorMessage);
    }
}
