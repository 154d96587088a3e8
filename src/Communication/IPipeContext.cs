/*
 * Per-connection session data read by controllers and audit services.
 */
using System;

namespace Unity.Licensing.Client.Communication
{
    public interface IPipeContext
    {
        string ProtocolVersion { get; }
        string UserAgent { get; }
        Guid SessionId { get; }
    }
}
