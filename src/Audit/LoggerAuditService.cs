/*
 * Writes each entitlement audit as one Info line to a dedicated log4net repository, kept apart
 * from application logging. ConfigureLogging loads that repository's setup from auditing.config in
 * the application base directory and watches the file for changes. It has to run before audit
 * lines can reach any appender configured there.
 */
using System.IO;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementContext;
using log4net;
using log4net.Config;

namespace Unity.Licensing.Client.Audit
{
    public class LoggerAuditService : IAuditService
    {
        private static readonly ILog k_AuditLog = LogManager.GetLogger(Constants.AuditsLoggingRepository, typeof(LoggerAuditService));

        public static void ConfigureLogging()
        {
            var fileInfo = new FileInfo(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "auditing.config"));
            XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(Constants.AuditsLoggingRepository), fileInfo);
        }

        public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
        {
            k_AuditLog.Info(
                FormatMessage(context, pipeContext, requestedEntitlement, hasBeenGranted, entitlementGroupId));
        }

        /// <summary>
        /// Produces one line such as "Entitlement requested: Entitlement Context: [id], User Agent:
        /// [agent], ... Result: [granted: False, group: ]"; a null group prints as empty.
        /// </summary>
        internal static string FormatMessage(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
        {
            return "Entitlement requested: " +
                   $"Entitlement Context: [{context.ContextId}], " +
                   $"User Agent: [{pipeContext.UserAgent}], " +
                   $"Protocol version: [{pipeContext.ProtocolVersion}], " +
                   $"Session Id: [{pipeContext.SessionId}], " +
                   $"Entitlement requested: [{requestedEntitlement}], Result: [granted: {hasBeenGranted}, group: {entitlementGroupId}]";
        }
    }
}
