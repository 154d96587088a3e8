/*
 * Reply to a successful handshake, carrying the accepted protocol version, the session id in "N"
 * format, and the resolver's context values as a key map.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Client.Communication.Messages
{
    class HandshakeResponse : Response
    {
        public const string ResponseMessageType = "HandshakeResponse";

        public string ProtocolVersion { get; set; }

        public string SessionId { get; set; }

        public IReadOnlyDictionary<string, string> Context { get; set; }
    }
}
