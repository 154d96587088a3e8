/*
 * Response message carrying the entitlements found for a request, keyed by entitlement identifier,
 * with the supplying group's identifier as each value.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Client.Communication.Messages
{
    class EntitlementsResponse : Response
    {
        public const string ResponseMessageType = "EntitlementsResponse";

        public IReadOnlyDictionary<string,string> Entitlements { get; set; }
    }
}
