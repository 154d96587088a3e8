/*
 * Pipe context whose protocol version and user agent the handshake controller sets.
 */
namespace Unity.Licensing.Client.Communication
{
    public interface IMutablePipeContext : IPipeContext
    {
        void Update(string protocolVersion, string userAgent);
    }
}
