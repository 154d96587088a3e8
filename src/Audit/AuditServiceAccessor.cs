/*
 * Process-wide holder of the audit service that controllers use, falling back to the no-op service
 * until one is assigned.
 */
namespace Unity.Licensing.Client.Audit
{
    public static class AuditServiceAccessor
    {
        private static IAuditService s_Instance;
        public static IAuditService Instance { get => s_Instance ?? (s_Instance = NoopAuditService.Instance); set => s_Instance = value; }
    }
}
