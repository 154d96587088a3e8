/*
 * Untyped entry point through which any message reaches a controller.
 */
using Unity.Licensing.Client.Communication.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    interface IController
    {
        Response HandleRequest(Message request);
    }
}
