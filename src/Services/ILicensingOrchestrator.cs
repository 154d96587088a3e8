/*
 * Lifecycle hooks for the licensing host: initialization from license files, followed by connect,
 * successful-handshake and disconnect events for pipe sessions; HandshakeController raises the
 * handshake event.
 */
using System;
using System.Collections.Generic;
using Unity.Licensing.Client.Communication;

namespace Unity.Licensing.Client.Services
{
    public interface ILicensingOrchestrator : IDisposable
    {
        bool TryInitialize(IEnumerable<string> optionsLicenseFiles, out string errorMessage);

        void OnClientConnected(IPipeContext pipeContext);

        void OnClientHandshakeSuccess(IPipeContext pipeContext);
        void OnClientDisconnected(IPipeContext pipeContext);
    }
}
