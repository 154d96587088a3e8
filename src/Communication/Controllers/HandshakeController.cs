/*
 * Accepts a handshake only for protocol "1.0" and answers any other version with ApiException 505.
 * On success it records the version and user agent in the pipe context, notifies the orchestrator,
 * and replies with the session id as 32 hex digits ("N"). The reply also carries a copy of the
 * resolver's context values.
 */
using System.Linq;
using Unity.Licensing.Client.Communication.Messages;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class HandshakeController : Controller<HandshakeRequest>
    {
        private readonly IMutablePipeContext m_PipeContext;
        private readonly ILicensingOrchestrator m_Orchestrator;

        public HandshakeController(IMutablePipeContext pipeContext, ILicensingOrchestrator orchestrator)
        {
            m_PipeContext = pipeContext;
            m_Orchestrator = orchestrator;
        }

        public override Response HandleRequest(HandshakeRequest request)
        {
            if (request.ProtocolVersion != IpcConst.ProtocolVersion)
            {
                throw new ApiException(505, "Unsupported protocol version. Current version is: 1.0");
            }

            // The context is updated before the orchestrator is notified, so the orchestrator sees
            // the negotiated values.
            m_PipeContext.Update(request.ProtocolVersion, request.UserAgent);
            m_Orchestrator.OnClientHandshakeSuccess(m_PipeContext);
            // When the resolver has no context, the response's Context is null.
            var context = StatefulEntitlementResolver.Instance.Context;
            return new HandshakeResponse
            {
                MessageType = HandshakeResponse.ResponseMessageType, ResponseCode = 200, ResponseStatus = "Handshake successful",
                ProtocolVersion = m_PipeContext.ProtocolVersion,
                SessionId = m_PipeContext.SessionId.ToString("N"),
                Context = context?.Keys.ToDictionary(key => key, key => context.GetValue(key)),
            };
        }
    }
}
