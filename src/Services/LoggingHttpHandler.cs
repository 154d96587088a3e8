/*
 * Logs each HTTP request that passes through this handler, and its outcome, under a logger named
 * after the consumer type. Requests and successes go to Debug and failures to Warn, with
 * problem+json details when the server sends both a title and a detail. Transport exceptions are
 * logged as Error and then rethrown.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    public class LoggingHttpHandler<TConsumer> : DelegatingHandler
    {
        /// <summary>
        /// One static logger per closed generic type, named for example
        /// MyNamespace.MyClient.HttpRequests when TConsumer is MyNamespace.MyClient.
        /// </summary>
        private static readonly ILog k_Log = LogManager.GetLogger(Constants.LoggingRepository, GetLoggerName());
        
        public LoggingHttpHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Formatted before sending, so the exception log can still name the method and URI.
            var formattedRequest = FormatRequest(request);
            HttpResponseMessage response;
            try
            {
                k_Log.Debug($"Sending request: {formattedRequest}");
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                k_Log.Error($"/!\\ Exception caught while sending request: {formattedRequest}", exception);
                // Rethrown unchanged, so callers see the original failure.
                throw;
            }

            if (response.IsSuccessStatusCode)
            {
                k_Log.Debug($"Handled response: {DefaultFormatResponse(response)} from request: {formattedRequest}");
            }
            else
            {
                // Reads the response body only for problem+json; a null result falls back to the
                // status code and reason phrase.
                var formattedResponse = await FormatUnsuccessfulResponse(response);
                k_Log.Warn($"Handled response: {formattedResponse ?? DefaultFormatResponse(response)} from request: {formattedRequest}");
            }

            return response;
        }

        internal static string GetLoggerName()
        {
            return $"{typeof(TConsumer).FullName}.HttpRequests";
        }

        private string FormatRequest(HttpRequestMessage request)
        {
            return $"[{request.Method} | {request.RequestUri}]";
        }

        private string DefaultFormatResponse(HttpResponseMessage response)
        {
            return $"[{response.StatusCode} | {response.ReasonPhrase}]";
        }

        private async Task<string> FormatUnsuccessfulResponse(HttpResponseMessage response)
        {
            if (response.Content?.Headers.ContentType?.MediaType == "application/problem+json")
            {
                var content = await response.Content.ReadAsStringAsync();
                try
                {
                    // Malformed JSON is swallowed by the catch below and also falls back to the
                    // default format.
                    var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(content);
                    // Both Title and Detail must be non-blank; otherwise the default format is
                    // used.
                    if (!string.IsNullOrWhiteSpace(problemDetails?.Title) && !string.IsNullOrWhiteSpace(problemDetails?.Detail))
                    {
                        return $"[{response.StatusCode} | [Problem detail: Title: {problemDetails.Title}, Detail: {problemDetails.Detail}]]";
                    }
                }
                catch (JsonException)
                {
                }
            }

            return null;
        }
    }
}
