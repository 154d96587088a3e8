/*
 * Per-connection state: a session Guid fixed at creation, plus a protocol version and user agent
 * that start as placeholders until Update replaces both together.
 */
using System;

namespace Unity.Licensing.Client.Communication
{
    internal class PipeContext : IMutablePipeContext
    {
        public void Update(string protocolVersion, string userAgent)
        {
            ProtocolVersion = protocolVersion;
            UserAgent = userAgent;
        }

        public string ProtocolVersion { get; private set; } = "UnknownProtocolVersion";
        public string UserAgent { get; private set; } = "UnknownUserAgent";
        public Guid SessionId { get; } = Guid.NewGuid();
    }
}
