/*
 * Builds an ApiPipeHandler for each server stream, giving it the orchestrator and a new
 * JsonSerializer set to the IPC byte encoding.
 */
using System.IO;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiPipeHandlerFactory : IPipeHandlerFactory
    {
        public IPipeHandler CreatePipeHandler(Stream serverStream, ILicensingOrchestrator orchestrator)
        {
            return new ApiPipeHandler(serverStream, new JsonSerializer
            {
                Encoding = IpcConst.ByteEncoding,
            }, orchestrator);
        }
    }
}
