/*
 * Stand-in for the licensing server's shared contract library (not served by any registry): the
 * JSON bodies that the client and the licensing server exchange. Property names are serialized as
 * they stand, with Newtonsoft.Json's default settings, on both sides.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Server.Shared.Contracts
{
    public enum LicenseLeaseState
    {
        Active,
        Inactive,
        Stopped,
        Expired,
        Error
    }

    public class LicenseLease
    {
        public LicenseLease(LicenseLeaseState state, string leaseToken, DateTime expirationTime)
        {
            State = state;
            LeaseToken = leaseToken;
            ExpirationTime = expirationTime;
        }

        public LicenseLeaseState State { get; }
        public string LeaseToken { get; }
        public DateTime ExpirationTime { get; }
    }

    /// <summary>
    /// The context values sent to the server, with the names of the entries that identify the user
    /// and the machine.
    /// </summary>
    public class ClientContext
    {
        [JsonConstructor]
        public ClientContext(string userIdentifierKey, string machineIdentifierKey, IDictionary<string, string> entries)
        {
            UserIdentifierKey = userIdentifierKey;
            MachineIdentifierKey = machineIdentifierKey;
            Entries = new Dictionary<string, string>(entries ?? new Dictionary<string, string>());
        }

        public ClientContext(string userIdentifierKey, string userIdentifier, string machineIdentifierKey, string machineIdentifier)
            : this(userIdentifierKey, machineIdentifierKey, new Dictionary<string, string>
            {
                [userIdentifierKey] = userIdentifier,
                [machineIdentifierKey] = machineIdentifier
            })
        {
        }

        public string UserIdentifierKey { get; }
        public string MachineIdentifierKey { get; }
        public IDictionary<string, string> Entries { get; }

        /// <summary>
        /// Valid when both identifying entries are present and not blank.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => HasValue(UserIdentifierKey) && HasValue(MachineIdentifierKey);

        private bool HasValue(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && Entries.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value);
        }
    }

    public class EntitlementAudit
    {
        public DateTime AuditTimestampUtc { get; set; }
        public string ContextId { get; set; }
        public string SessionId { get; set; }
        public string ProtocolVersion { get; set; }
        public string UserAgent { get; set; }
        public string Entitlement { get; set; }
        public bool HasBeenGranted { get; set; }
        public string EntitlementGroupId { get; set; }
    }

    public class EntitlementAuditBatch
    {
        public ClientContext ContextInfo { get; set; }
        public EntitlementAudit[] Audits { get; set; }
    }
}
