/*
 * Contract for recording one entitlement query: the asker's context and pipe session, the
 * requested identifier, whether it was granted, and from which group.
 */
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit
{
    public interface IAuditService
    {
        void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId);
    }
}
