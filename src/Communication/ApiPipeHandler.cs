/*
 * Handles each delimited request received on one pipe connection. The serializer turns the bytes
 * into a message, the message type picks a controller factory, a new controller produces a
 * Response, and that Response is serialized and sent back. Every failure along the way becomes a
 * Response of type ApiErrorResponse with an HTTP status code, so the client gets an answer even
 * for malformed input; only a failure to send is rethrown. The constructor registers handshake and
 * entitlement requests, and disconnection is reported to the orchestrator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using log4net;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Communication.Messages;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementResolver;


namespace Unity.Licensing.Client.Communication
{
    internal class ApiPipeHandler : PipeHandler
    {
        private readonly ISerializer m_Serializer;
        private readonly ILicensingOrchestrator m_Orchestrator;
        /// <summary>
        /// Type names match without regard to case. Each request gets a controller from a fresh
        /// factory call, so controllers keep no state between requests.
        /// </summary>
        private readonly IDictionary<string, Func<IController>> m_ControllerMap = new Dictionary<string, Func<IController>>(StringComparer.InvariantCultureIgnoreCase);

        public ApiPipeHandler(Stream pipeStream, ISerializer serializer, ILicensingOrchestrator orchestrator) : base(pipeStream)
        {
            m_Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            // Handshake controllers also receive the orchestrator; entitlement controllers receive
            // only the pipe context.
            RegisterControllerType(HandshakeRequest.RequestMessageType, () => new HandshakeController(PipeContext, orchestrator));
            RegisterControllerType(EntitlementsRequest.RequestMessageType, () => new EntitlementsController(PipeContext));
            m_Orchestrator = orchestrator;
        }

        /// <summary>
        /// A later registration for the same type replaces the earlier factory.
        /// </summary>
        internal void RegisterControllerType(string messageType, Func<IController> controllerFactory) =>
            m_ControllerMap[messageType] = controllerFactory;

        /// <summary>
        /// Unparsable bytes and deserialized objects that are not a Message both get 415
        /// Unsupported Media Type; UnknownRequest only labels the request in the debug log.
        /// </summary>
        public override void HandleRequest(byte[] messageBytes)
        {
            object request;
            try
            {
                request = m_Serializer.Deserialize(messageBytes, 0, messageBytes.Length);
            }
            catch (Exception e)
            {
                m_Log.Error("Unable to parse request message", e);
                SendResponse("UnknownRequest",  CreateErrorResponse(HttpStatusCode.UnsupportedMediaType, "Unable to parse request message"));
                return;
            }

            if (request is Message message)
            {
                var response = InvokeControllerHandleRequest(message);
                SendResponse(message, response);
                return;
            }

            SendResponse("UnknownRequest", CreateErrorResponse(HttpStatusCode.UnsupportedMediaType, "Unable to parse request message"));
        }

        private void SendResponse(Message message, Response response)
        {
            SendResponse(message.MessageType, response);
        }

        /// <summary>
        /// If the response cannot be serialized, it is replaced by a 500 response, and responseCode
        /// is updated so the log shows the code actually sent.
        /// </summary>
        private void SendResponse(string requestType, Response response)
        {
            byte[] responseBytes;
            int responseCode = response.ResponseCode;
            try
            {
                responseBytes = m_Serializer.Serialize(response);
            }
            catch (Exception e)
            {
                m_Log.Error("An unexpected error occured while serializing the response", e);
                response = CreateErrorResponse(HttpStatusCode.InternalServerError, "An unexpected error occured while serializing the response");
                responseCode = response.ResponseCode;
                responseBytes = m_Serializer.Serialize(response);
            }

            try
            {
                SendResponse(responseBytes);
                if (m_Log.IsDebugEnabled)
                {
                    var userName = "UnknownUser";
                    // The user name comes from the entitlement resolver's context when there is
                    // one; otherwise the UnknownUser placeholder is logged.
                    if (StatefulEntitlementResolver.Instance.Context?.TryGetValue("ActiveDirectoryUser", out var contextUserName) == true)
                    {
                        userName = contextUserName;
                    }
                    m_Log.Debug($"[Request] {userName} {PipeContext.UserAgent} (LocalIPC/{PipeContext.ProtocolVersion}) {requestType} {responseCode} {responseBytes.Length}");
                }                
            }
            catch (Exception e)
            {
                // Any failure while sending or logging reaches the caller as an IOException that
                // carries the original exception.
                throw new IOException("An unexpected error occured while sending the request response", e);
            }
        }

        /// <summary>
        /// Maps a message to a Response. An empty or whitespace type gives 400 and an unregistered
        /// type gives 501. An ApiException returns its own response, and any other exception, from
        /// the factory or from the controller, is logged and gives 500.
        /// </summary>
        internal Response InvokeControllerHandleRequest<TMessage>(TMessage requestMessage) where TMessage : Message
        {
            var messageType = requestMessage.MessageType;
            if (string.IsNullOrWhiteSpace(messageType))
            {
                return CreateErrorResponse(HttpStatusCode.BadRequest, $"Invalid request type: {messageType}");
            }

            if (!m_ControllerMap.TryGetValue(messageType, out var controllerFactory))
            {
                return CreateErrorResponse(HttpStatusCode.NotImplemented,
                    $"No controller found for processing request of type: {messageType}");
            }

            try
            {
                var controller = controllerFactory();
                return controller.HandleRequest(requestMessage);
            }
            catch (ApiException e)
            {
                return e.ErrorResponse;
            }
            catch (Exception e)
            {
                m_Log.Error("An unexpected error occured while processing the request", e);
                return CreateErrorResponse(HttpStatusCode.InternalServerError, "An unexpected error occured while processing the request");
            }
        }

        /// <summary>
        /// Has the same shape as ApiException responses, so the client sees one error message type
        /// whatever the source.
        /// </summary>
        private static Response CreateErrorResponse(HttpStatusCode responseCode, string responseStatus)
        {
            return new Response()
            {
                MessageType = ApiException.MessageType,
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus
            };
        }

        /// <summary>
        /// Passes this connection's context to the orchestrator when the client goes away.
        /// </summary>
        protected override void OnDisconnect()
        {
            m_Orchestrator.OnClientDisconnected(PipeContext);
        }
    }
}
