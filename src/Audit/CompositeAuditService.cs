/*
 * Passes each audit call to several audit services in turn while keeping their failures apart. An
 * exception from one service is logged with a logger named after that service's type, and the
 * remaining services still run. The logger for each service is looked up once, in the constructor.
 */
using System;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;
using log4net;

namespace Unity.Licensing.Client.Audit
{
    public class CompositeAuditService : IAuditService
    {
        private readonly (IAuditService, ILog)[] m_Services;

        public CompositeAuditService(params IAuditService[] services)
        {
            m_Services = new (IAuditService, ILog)[services.Length];
            for(var i = 0; i < services.Length; i++)
            {
                var service = services[i];
                var log = LogManager.GetLogger(service.GetType());
                m_Services[i] = (service, log);
            }
        }

        public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
        {
            // Services run in the order they were passed to the constructor, and an exception from
            // one never reaches the caller or the services after it.
            foreach (var (auditService, log) in m_Services)
            {
                try
                {
                    auditService.AuditEntitlementRequest(context, pipeContext, requestedEntitlement, hasBeenGranted,
                        entitlementGroupId);
                }
                catch (Exception e)
                {
                    log.Error("Exception caught while auditing entitlement", e);
                }
            }
        }
    }
}
