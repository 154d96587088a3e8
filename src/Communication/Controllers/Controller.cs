/*
 * Typed base for controllers. The untyped entry point forwards a message of the expected type to
 * the typed overload. Any other type is answered with an ApiException carrying code 501.
 */
using Unity.Licensing.Client.Communication.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    abstract class Controller<TMessage> : IController where TMessage : Message
    {
        public Response HandleRequest(Message request)
        {
            if (request is TMessage typed)
            {
                return HandleRequest(typed);
            }

            throw new ApiException(501, $"Unable to process request of type: {request.MessageType} in Controller: {GetType().FullName}");
        }

        public abstract Response HandleRequest(TMessage request);
    }
}
