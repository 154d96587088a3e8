/*
 * Runs floating license lease commands against the licensing server and prints progress and errors
 * to the given writer. Requests pass through a logging handler and then a console handler. The
 * console handler prints network failures and error responses, and turns a failed send into a 503
 * response. Run initializes the licensing service once, then runs acquire, renew and return in
 * that order for whichever options are set, so one invocation can perform several of them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client
{
    internal class LicensingCommandExecutor : IDisposable
    {
        private readonly TextWriter m_Output;
        private readonly HttpClient m_HttpClient;
        private readonly LicensingServiceConfiguration m_LicensingConfiguration;
        private readonly LicensingService m_LicensingService;

        /// <summary>
        /// Each request flows HttpClient, then logging handler, then console handler, then the
        /// inner handler. The inner handler is httpMessageHandler when given, otherwise a new
        /// HttpClientHandler.
        /// </summary>
        public LicensingCommandExecutor(TextWriter output, LicensingServiceConfiguration configuration, HttpMessageHandler httpMessageHandler = null)
        {
            m_Output = output;
            m_LicensingConfiguration = configuration;

            var innerMessageHandler = httpMessageHandler ?? new HttpClientHandler();

            m_HttpClient = new HttpClient(
                new LoggingHttpHandler<LicensingCommandExecutor>(
                    new HttpConsoleHandler(output, innerMessageHandler)
                )
            );

            m_LicensingService = new LicensingService(m_LicensingConfiguration, m_HttpClient, true);
        }

        /// <summary>
        /// If initialization fails, its reason is printed and no command runs.
        /// </summary>
        public async Task Run(Options options)
        {
            if(!m_LicensingService.TryInitialize(out var initFailedReason))
            {
                m_Output.WriteLine(initFailedReason);
                return;
            }

            if (options.AcquireLicense)
            {
                await AcquireLicense();
            }

            if (options.RenewLease != null)
            {
                await RenewLease(options.RenewLease);
            }

            if (options.ReturnLease != null)
            {
                await ReturnLease(options.ReturnLease);
            }
        }

        private async Task AcquireLicense()
        {
            m_Output.WriteLine($"Trying to acquire floating license from: {m_LicensingConfiguration.LicensingServiceBaseUrl.Host} ...");

            // A null result ends the command without printing a lease line.
            var leaseResult = await m_LicensingService.AcquireFloatingLease();
            if (leaseResult == null)
            {
                return;
            }

            // The :F specifier prints the expiration as a full date and long time in the current
            // culture.
            m_Output.WriteLine($"License lease {leaseResult.State} with token {leaseResult.LeaseToken}. Expires: {leaseResult.ExpirationTime:F}");
        }

        private async Task RenewLease(string leaseToken)
        {
            m_Output.WriteLine($"Trying to renew floating license lease ({leaseToken}) from: {m_LicensingConfiguration.LicensingServiceBaseUrl.Host} ...");

            var leaseResult = await m_LicensingService.RenewFloatingLease(leaseToken);
            if (leaseResult == null)
            {
                return;
            }

            m_Output.WriteLine($"License lease {leaseResult.State} with token {leaseResult.LeaseToken}. Expires: {leaseResult.ExpirationTime:F}");
        }

        private async Task ReturnLease(string leaseToken)
        {
            m_Output.WriteLine($"Trying to return floating license lease ({leaseToken}) to: {m_LicensingConfiguration.LicensingServiceBaseUrl.Host} ...");

            var returnSucceeded = await m_LicensingService.ReleaseFloatingLease(leaseToken);
            // On failure nothing more is printed here, so the success line appears only when the
            // service reports the return succeeded.
            if (!returnSucceeded)
            {
                return;
            }

            m_Output.WriteLine($"License lease Returned successfully");
        }

        public void Dispose()
        {
            m_LicensingService?.Dispose();
        }

        /// <summary>
        /// Prints request failures to the command output in readable form. It leaves responses
        /// usable by the service after printing them.
        /// </summary>
        private class HttpConsoleHandler : DelegatingHandler
        {
            private readonly TextWriter m_Output;

            public HttpConsoleHandler(TextWriter output, HttpMessageHandler innerHandler) : base(innerHandler)
            {
                m_Output = output;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                HttpResponseMessage response;

                try
                {
                    response = await base.SendAsync(request, cancellationToken);
                }
                catch (HttpRequestException x)
                {
                    // Only HttpRequestException is turned into a 503 response. The inner
                    // exception's message is preferred because it usually names the network cause.
                    // Other exceptions, such as cancellation, still propagate.
                    m_Output.WriteLine($"An error occured while sending request to {request.RequestUri}: {x.InnerException?.Message ?? x.Message}");
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                }

                // Early out if request was successful
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }

                m_Output.WriteLine($"Error [{response.StatusCode:D} {response.ReasonPhrase}] received from: {request.RequestUri}");

                if (response.Content == null)
                {
                    return response;
                }

                // Reading the body consumes it, which is why the content is rebuilt below before
                // returning.
                var originalResponseContent = await response.Content.ReadAsStringAsync();
                try
                {
                    // The body is tried as ProblemDetails. If both Title and Detail are blank, the
                    // raw body is printed; otherwise the line is "[Title]: Detail". A body that is
                    // not valid JSON is printed raw.
                    var details = JsonConvert.DeserializeObject<ProblemDetails>(originalResponseContent);
                    if (string.IsNullOrWhiteSpace(details?.Title) && string.IsNullOrWhiteSpace(details?.Detail))
                    {
                        m_Output.WriteLine(originalResponseContent);
                    }
                    else
                    {
                        m_Output.WriteLine($"[{details.Title}]: {details.Detail}");
                    }
                }
                catch (JsonException)
                {
                    m_Output.WriteLine(originalResponseContent);
                }

                // Restore response content (read only once from original stream)
                response.Content = new StringContent(originalResponseContent, Encoding.UTF8, response.Content.Headers.ContentType?.MediaType);

                return response;
            }
        }
    }
}
