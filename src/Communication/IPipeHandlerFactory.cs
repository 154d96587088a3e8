/*
 * Builds a pipe handler for each connected stream and gives it the orchestrator, so that
 * connection and handshake events on that stream can be reported.
 */
using System.IO;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Client.Communication
{
    public interface IPipeHandlerFactory
    {
        /// <summary>
        /// Creates a connection pipe handler from a stream.
        /// </summary>
        /// <param name="serverStream"> A stream to the server.</param>
        /// <param name="orchestrator">Used to let the server know the client connected/ disconnected.</param>
        /// <returns>A pipe handler.</returns>
        IPipeHandler CreatePipeHandler(Stream serverStream, ILicensingOrchestrator orchestrator);
    }
}
