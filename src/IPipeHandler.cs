/*
 * Handler for one connection: exposes its session context, starts reading requests, and writes
 * response bytes from an optional offset.
 */
using System;
using Unity.Licensing.Client.Communication;

namespace Unity.Licensing.Client
{
    public interface IPipeHandler : IDisposable
    {
        IPipeContext PipeContext { get; }
        void StartAcceptRequests();
        void SendResponse(byte[] responseBuffer, int offset = 0, int? count = null);
    }
}
