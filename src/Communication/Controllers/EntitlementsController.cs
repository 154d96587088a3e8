/*
 * Answers an entitlements request from the entitlement groups that the shared resolver treats as
 * valid in its current context and at the current UTC time. Requested identifiers are lowercased
 * and matched exactly, or as a prefix when they end in ".*". An empty or absent list returns every
 * valid entitlement. Each entitlement appears once, mapped to the first group that supplied it.
 * Every requested identifier, or a single "**all**" item, then goes to the audit service with its
 * result and group before the response is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Communication.Messages;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class EntitlementsController : Controller<EntitlementsRequest>
    {
        private readonly IPipeContext m_PipeContext;

        public EntitlementsController(IPipeContext pipeContext)
        {
            m_PipeContext = pipeContext;
        }

        public override Response HandleRequest(EntitlementsRequest request)
        {
            var context = StatefulEntitlementResolver.Instance.Context;
            var now = DateTime.UtcNow;
            // A null resolver yields an empty group list, so the response then holds no
            // entitlements; groups are also filtered by their validity at this request's
            // timestamp.
            var groups = StatefulEntitlementResolver.Instance.Resolver
                ?.GetAllEntitlementGroupsValidInContext(context).Where(group => group.IsValidAt(now)).ToList() 
                ?? new List<IEntitlementGroup>();

            var auditItems = new List<AuditItem>();
            var entitlements = new Dictionary<string, string>(StringComparer.InvariantCulture);

            if (request.Entitlements != null && request.Entitlements.Any())
            {
                foreach (var requestedEntitlement in request.Entitlements)
                {
                    // A null or blank item fails the whole request with 400; since auditing
                    // happens after the loop, no audits are sent for it.
                    if (string.IsNullOrWhiteSpace(requestedEntitlement))
                    {
                        throw new ApiException(400, $"Invalid entitlement requested (null or empty)");
                    }

                    var auditItem = new AuditItem(requestedEntitlement);
                    auditItems.Add(auditItem);

                    var isPrefix = false;
                    // Only the requested identifier is lowercased; stored identifiers are compared
                    // as they are, with ordinal-style invariant comparison.
                    var comparableEntitlement = requestedEntitlement.ToLower();
                    var asterisk = comparableEntitlement.IndexOf('*');
                    if (asterisk >= 0)
                    {
                        // The Length check runs first so that a lone "*" never reads index -1.
                        // "a.b.*" passes, while "*", "a.*.b", "ab*" and "a**" all fail because the
                        // first asterisk must be the last character and follow a '.'.
                        if (comparableEntitlement.Length == 1 || asterisk != comparableEntitlement.Length - 1 || comparableEntitlement[asterisk - 1] != '.')
                        {
                            throw new ApiException(400, $"Invalid entitlement requested: {requestedEntitlement}. Wildcard must follow '.' character");
                        }

                        // Drops both the '.' and the '*', so "com.x.*" becomes "com.x".
                        comparableEntitlement = comparableEntitlement.Substring(0, asterisk - 1);
                        isPrefix = true;
                    }

                    foreach (var group in groups)
                    {
                        foreach (var entitlement in group.Entitlements)
                        {
                            var entitlementId = entitlement.Identifier;

                            //if we have already found this entitlement and added it, skip it
                            if (entitlements.ContainsKey(entitlementId)){continue;}

                            // Exact matches apply to prefix requests too, so "com.x.*" also
                            // returns "com.x" itself.
                            if (entitlementId.Equals(comparableEntitlement, StringComparison.InvariantCulture))
                            {
                                entitlements.Add(entitlementId, group.Identifier);
                                auditItem.Result = true;
                                auditItem.EntitlementGroupIdentifier = group.Identifier;
                            }
                            else if (isPrefix && entitlementId.StartsWith(comparableEntitlement + "."))
                            {
                                // Appending '.' makes "com.x.*" match "com.x.y" but not "com.xy".
                                entitlements.Add(entitlementId, group.Identifier);
                                auditItem.Result = true;
                                // For a prefix request the recorded group is that of the last
                                // match found; an item with no match keeps Result false and a null
                                // group.
                                auditItem.EntitlementGroupIdentifier = group.Identifier;
                            }
                        }
                    }
                }
            }
            else
            {
                // Every valid entitlement is returned, with the first group in resolver order
                // winning any duplicates.
                foreach (var group in groups)
                {
                    foreach (var entitlement in group.Entitlements)
                    {
                        var entitlementId = entitlement.Identifier;
                        if (!entitlements.ContainsKey(entitlementId))
                        {
                            entitlements.Add(entitlementId, group.Identifier);
                        }
                    }
                }

                // One granted audit with no group stands for the whole listing.
                auditItems.Add(new AuditItem("**all**"){Result = true});
            }

            // Audits are sent only after all matching has succeeded.
            var auditServiceAccessor = AuditServiceAccessor.Instance;
            foreach (var auditItem in auditItems)
            {
                auditServiceAccessor.AuditEntitlementRequest(context, m_PipeContext, auditItem.EntitlementIdentifier, auditItem.Result, auditItem.EntitlementGroupIdentifier);
            }

            return new EntitlementsResponse
            {
                MessageType = EntitlementsResponse.ResponseMessageType, ResponseCode = 200, ResponseStatus = $"Found {entitlements.Count} entitlements",
                Entitlements = entitlements
            };
        }
    }

    /// <summary>
    /// Per-request audit record; Result defaults to false and the group to null until a match sets
    /// them.
    /// </summary>
    class AuditItem
    {
        public AuditItem(string entitlementIdentifier)
        {
            EntitlementIdentifier = entitlementIdentifier;
        }

        public string EntitlementIdentifier { get; }
        public string EntitlementGroupIdentifier { get; set; }
        public bool Result { get; set; }
    }
}
