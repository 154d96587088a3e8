/*
 * Audit service that discards every call. Its single shared instance, guarded by a private
 * constructor, is the accessor's default.
 */
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit
{
    public class NoopAuditService : IAuditService
    {
        public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
        {
        }

        public static NoopAuditService Instance { get; } = new NoopAuditService();

        private NoopAuditService()
        {
        }
    }
}
