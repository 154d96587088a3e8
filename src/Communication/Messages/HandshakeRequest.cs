/*
 * Request that opens a session; the handshake controller accepts only protocol version "1.0" and
 * stores the user agent.
 */
namespace Unity.Licensing.Client.Communication.Messages
{
    class HandshakeRequest : Message
    {
        public const string RequestMessageType = "HandshakeRequest";

        public string ProtocolVersion { get; set; }
        public string UserAgent { get; set; }
    }
}
