/*
 * Test helper: a loopback HTTP server that gives every request the same answer, for server replies
 * that the licensing-server stand-in never makes. The local services configuration points both the
 * configuration download and the licensing service at it.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Tests
{
    internal sealed class FixedAnswerServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        public FixedAnswerServer(int status, string contentType, byte[] body)
        {
            BaseUrl = $"http://127.0.0.1:{ClientTestRoot.FreePort()}";
            m_Listener.Prefixes.Add(BaseUrl + "/");
            m_Listener.Start();
            Task.Run(async () =>
            {
                while (m_Listener.IsListening)
                {
                    var response = (await m_Listener.GetContextAsync()).Response;
                    response.StatusCode = status;
                    response.ContentType = contentType;
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
            });
            ClientTestRoot.Configure($"\"servicesConfigBaseUrl\":\"{BaseUrl}/config/\",\"licensingServiceBaseUrl\":\"{BaseUrl}\"");
        }

        public string BaseUrl { get; }

        public void Dispose() => m_Listener.Close();
    }
}
