/*
 * Borrows, renews and returns floating license leases on the license server, sending the current
 * entitlement context as JSON with every request. TryInitialize must succeed first, because it
 * sets the base address that the relative routes need. Acquire and renew return the server's lease
 * or null, and release returns whether the server accepted the request. Exceptions are logged and
 * turned into those same results, while a non-success status returns them without logging.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    internal class LicensingService : ILicensingService
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingService));

        private readonly HttpClient m_HttpClient;
        private readonly LicensingServiceConfiguration m_Configuration;
        /// <summary>
        /// When false, the HttpClient belongs to the caller and Dispose leaves it open.
        /// </summary>
        private readonly bool m_DisposeClient;

        public LicensingService(
            LicensingServiceConfiguration configuration,
            HttpClient httpClient,
            bool disposeClient = true)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            m_Configuration = configuration;
            m_HttpClient = httpClient;
            m_DisposeClient = disposeClient;
        }

        public bool TryInitialize(out string errorMessage)
        {
            errorMessage = null;
            // IsValid only requires an absolute base URL, so a failure here always reports the
            // same fixed message.
            if (!m_Configuration.IsValid)
            {
                errorMessage = LicensingServiceConfiguration.InvalidErrorMessage;
                return false;
            }

            m_HttpClient.BaseAddress = m_Configuration.LicensingServiceBaseUrl;

            return true;
        }

        public async Task<LicenseLease> AcquireFloatingLease()
        {
            var httpContent = GetClientContext().CreateJsonRequestContent();
            try
            {
                var response = await m_HttpClient.PostAsync("/v1/license/floating", httpContent);
                if (response.IsSuccessStatusCode)
                {
                    // ReadAsAsync deserializes the JSON body into a LicenseLease.
                    return await response.Content.ReadAsAsync<LicenseLease>();
                }
            }
            catch (Exception e)
            {
                k_Log.Error("Exception caught while trying to acquire lease", e);
            }
            return null;
        }

        public async Task<LicenseLease> RenewFloatingLease(string leaseToken)
        {
            var httpContent = GetClientContext().CreateJsonRequestContent();
            try
            {
                var response = await m_HttpClient.PutAsync(GetFloatingLeaseRoute(leaseToken), httpContent);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsAsync<LicenseLease>();
                }

                // A 410 Gone becomes an Expired lease carrying the same token and
                // DateTime.MinValue, so callers can tell a lapsed lease from other failures, which
                // return null.
                if (response.StatusCode == HttpStatusCode.Gone)
                {
                    // return expired license here
                    return new LicenseLease(LicenseLeaseState.Expired, leaseToken, DateTime.MinValue);
                }
            }
            catch (Exception e)
            {
                k_Log.Error("Exception caught while trying to renew lease", e);
            }
            return null;
        }

        public async Task<bool> ReleaseFloatingLease(string leaseToken)
        {
            var content = GetClientContext().CreateJsonRequestContent();
            // HttpClient has no DeleteAsync overload that takes a body, so the request is built by
            // hand to carry the client context.
            var request = new HttpRequestMessage(HttpMethod.Delete, GetFloatingLeaseRoute(leaseToken))
            {
                Content = content
            };

            try
            {
                var response = await m_HttpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                k_Log.Error("Exception caught while trying to release lease", e);
            }

            return false;
        }

        private ClientContext GetClientContext()
        {
            // Built afresh for each request so the server sees the context as it stands at the
            // time of the call.
            var context = StatefulEntitlementResolver.Instance.Context;
            return new ClientContext(
                m_Configuration.ClientContextConfiguration.UserIdentifierKey,
                m_Configuration.ClientContextConfiguration.MachineIdentifierKey,
                context.Dump());
        }

        private static string GetFloatingLeaseRoute(string leaseToken)
        {
            // Renew and release address the same per-lease route, built from this template and the
            // lease token.
            return Routes.ResolveRoute("/v1/license/floating/{leaseToken}", "leaseToken", leaseToken);
        }

        public void Dispose()
        {
            if (m_DisposeClient)
            {
                m_HttpClient.Dispose();
            }
        }
    }
}
