/*
 * Base of every pipe message; MessageType names the concrete request or response kind.
 */
namespace Unity.Licensing.Client.Communication.Messages
{
    abstract class Message
    {
        public string MessageType { get; set; }
    }
}
