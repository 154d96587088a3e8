/*
 * Stand-in for the licensing server, which cannot be had: a small HTTP server on loopback that
 * always refuses. The floating lease routes and the entitlement sync answer 403 with a
 * problem-details body, so no lease is granted and no license file is handed out. Entitlement
 * audit batches are accepted, kept and printed. The remote services configuration that the client
 * downloads points the client back at this server.
 *
 * Start: dotnet run --project stubs/LicensingServer -- --port 5080 (or LICENSING_SERVER_PORT).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Server.Shared.Contracts;

namespace LicensingServer
{
    public class LicensingServerStandIn : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly TextWriter m_Log;

        public LicensingServerStandIn(int port, TextWriter log = null)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            m_Log = log ?? TextWriter.Null;
            m_Listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        /// <summary>Audit batches received, in arrival order.</summary>
        public ConcurrentQueue<EntitlementAuditBatch> AuditBatches { get; } = new ConcurrentQueue<EntitlementAuditBatch>();

        /// <summary>Every request seen, as "METHOD /path".</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Start()
        {
            m_Listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        private async Task Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception) when (!m_Listener.IsListening)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    m_Log.WriteLine($"Error while answering: {e.Message}");
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            Requests.Enqueue($"{request.HttpMethod} {path}");
            m_Log.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {body}");

            if (request.HttpMethod == "GET" && Regex.IsMatch(path, "^/config/[^/]+$"))
            {
                var configuration = new JObject
                {
                    ["licensingServiceBaseUrl"] = BaseUrl,
                    ["RemoteAuditPublisherEntitlementBaseUrl"] = BaseUrl
                };
                Send(context.Response, 200, "application/json", configuration.ToString());
            }
            else if (request.HttpMethod == "POST" && path == "/v1/audit/entitlements")
            {
                AuditBatches.Enqueue(JsonConvert.DeserializeObject<EntitlementAuditBatch>(body));
                Send(context.Response, 200, "application/json", "{}");
            }
            else if ((request.HttpMethod == "POST" && (path == "/v1/license/floating" || path == "/v1/license/sync"))
                     || ((request.HttpMethod == "PUT" || request.HttpMethod == "DELETE") && path.StartsWith("/v1/license/floating/", StringComparison.Ordinal)))
            {
                var problem = new JObject
                {
                    ["title"] = "Refused",
                    ["detail"] = "This licensing server stand-in grants no license.",
                    ["status"] = 403
                };
                Send(context.Response, 403, "application/problem+json", problem.ToString());
            }
            else
            {
                Send(context.Response, 404, "text/plain", "Not found");
            }
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public static void Main(string[] args)
        {
            var portIndex = Array.IndexOf(args, "--port");
            var portText = portIndex >= 0 && portIndex + 1 < args.Length
                ? args[portIndex + 1]
                : Environment.GetEnvironmentVariable("LICENSING_SERVER_PORT") ?? "5080";
            using (var server = new LicensingServerStandIn(int.Parse(portText), Console.Out))
            {
                server.Start();
                Console.WriteLine($"Licensing server stand-in (always refuses) listening on {server.BaseUrl}/, Ctrl+C to stop");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, eventArgs) =>
                {
                    eventArgs.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }
        }
    }
}
