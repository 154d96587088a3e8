/*
 * Request message listing entitlement names; its type string is the key the serializer and the
 * handler route on.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Client.Communication.Messages
{
    internal class EntitlementsRequest : Message
    {
        public const string RequestMessageType = "EntitlementsRequest";
        
        public IEnumerable<string> Entitlements { get; set; }
    }
}
