/*
 * Runs the client's named-pipe mode in process and talks to it as a pipe client. PipeServer sets
 * up the data root and licensing server, starts Program.RunAsync on a task, connects, and
 * exchanges JSON messages that end in a form feed. It shuts the program down by closing the pipe
 * and setting ShouldExit. Tests check the response codes, the server's requests and audit batches,
 * and the printed output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Client.Audit;
using Xunit;

namespace Unity.Licensing.Client.Tests
{
    public class PipeServerTests
    {
        private sealed class PipeServer : IDisposable
        {
            private readonly StringWriter m_Output = new StringWriter();
            private readonly Program m_Program;
            private readonly Task m_Run;

            public PipeServer(string extraConfiguration = "")
            {
                // Program.Launch does this before any mode runs; the pipe mode is started without
                // Launch here so that the test can signal ShouldExit in place of Ctrl+C.
                LoggerAuditService.ConfigureLogging();
                Root = new ClientTestRoot(extraConfiguration: extraConfiguration);
                PipeName = "lc-test-" + Guid.NewGuid().ToString("N");
                // The output writer is synchronized because the program writes from its own task
                // while Stop reads it from the test thread.
                m_Program = new Program(Options(PipeName), TextWriter.Synchronized(m_Output));
                m_Run = Task.Run(() => m_Program.RunAsync());
                Client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                // Waits up to 10 seconds for RunAsync, running on another task, to create the
                // pipe.
                Client.Connect(10000);
            }

            public string PipeName { get; }
            public NamedPipeClientStream Client { get; }
            public ClientTestRoot Root { get; }

            public JObject Send(string message)
            {
                // The reply is read one byte at a time up to the next form feed or the end of the
                // stream, then parsed as one JSON object.
                var bytes = Encoding.UTF8.GetBytes(message + "\f");
                Client.Write(bytes, 0, bytes.Length);
                var reply = new List<byte>();
                int next;
                while ((next = Client.ReadByte()) != '\f' && next != -1)
                {
                    reply.Add((byte)next);
                }

                return JObject.Parse(Encoding.UTF8.GetString(reply.ToArray()));
            }

            /// <summary>
            /// Disconnects, signals ShouldExit as the Ctrl+C handler does, and tells whether the
            /// program finished in time.
            /// </summary>
            private bool Exit()
            {
                Client.Dispose();
                m_Program.ShouldExit.Set();
                // Returns false if RunAsync has not finished within 20 seconds.
                return m_Run.Wait(TimeSpan.FromSeconds(20));
            }

            public string Stop()
            {
                Assert.True(Exit());
                return m_Output.ToString();
            }

            public void Dispose()
            {
                // Does not assert, so cleanup still runs after Stop has already been called or a
                // test has failed; the root then stops the server and deletes the data root.
                Exit();
                Root.Dispose();
            }
        }

        private const string Handshake = "{\"messageType\":\"HandshakeRequest\",\"protocolVersion\":\"1.0\",\"userAgent\":\"test\"}";

        internal static Options Options(string pipeName) => new Options { NamedPipe = pipeName, LicenseFiles = Array.Empty<string>() };

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 15 seconds, then asserts once more so that a timeout
            // fails the test.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }

        [Fact]
        public void HandshakeReturnsSessionAndContextAndAsksForALease()
        {
            using var server = new PipeServer();

            var reply = server.Send(Handshake);

            Assert.Equal(200, (int)reply["responseCode"]);
            Assert.Equal(32, ((string)reply["sessionId"]).Length);
            Assert.Equal(Environment.UserName, (string)reply["context"]["EnvironmentUser"]);
            // The lease request follows the handshake asynchronously, so the test polls for it.
            WaitFor(() => server.Root.Server.Requests.Contains("POST /v1/license/floating"));
            var output = server.Stop();
            Assert.Contains("PipeName: ", output);
            Assert.EndsWith("Exiting..." + Environment.NewLine, output);
        }

        [Fact]
        public void RequestsAreAnsweredWithTheirStatusCodes()
        {
            using var server = new PipeServer();
            server.Send(Handshake);

            var found = server.Send("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\"com.example.feature\"]}");
            Assert.Equal(200, (int)found["responseCode"]);
            Assert.Empty((JObject)found["entitlements"]);
            // A blank name and a name with a wildcard are both answered 400.
            Assert.Equal(400, (int)server.Send("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\" \"]}")["responseCode"]);
            Assert.Equal(400, (int)server.Send("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\"com*\"]}")["responseCode"]);
            // An unsupported protocol version gets 505, text that is not JSON gets 415, and a
            // response-type message sent as a request gets 501.
            Assert.Equal(505, (int)server.Send("{\"messageType\":\"HandshakeRequest\",\"protocolVersion\":\"2.0\"}")["responseCode"]);
            Assert.Equal(415, (int)server.Send("not json")["responseCode"]);
            Assert.Equal(501, (int)server.Send("{\"messageType\":\"HandshakeResponse\"}")["responseCode"]);
        }

        [Fact]
        public void AuditsOfEntitlementRequestsReachTheLicensingServer()
        {
            // The leading comma appends this member after servicesConfigBaseUrl, and the
            // one-second period makes audits post quickly.
            using var server = new PipeServer(",\"RemoteAuditPublisherAutomaticPostPeriod\":\"00:00:01\"");
            server.Send(Handshake);

            // A unique name keeps audits and audit.log lines left by other tests from matching.
            var entitlement = "com.example." + Guid.NewGuid().ToString("N");

            server.Send("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\"" + entitlement + "\"]}");

            WaitFor(() => server.Root.Server.AuditBatches.Any(batch => batch.Audits.Any(audit => audit.Entitlement == entitlement && !audit.HasBeenGranted)));
            Assert.Contains("Entitlement requested: [" + entitlement + "]", ClientTestRoot.ReadLog("audit.log"));
        }

        [Fact]
        public void AuditsStillQueuedAtShutdownReachTheLicensingServer()
        {
            // With a one-hour period no automatic post happens during the test, so any matching
            // batch must have been sent at shutdown.
            using var server = new PipeServer(",\"RemoteAuditPublisherAutomaticPostPeriod\":\"01:00:00\"");
            server.Send(Handshake);
            var entitlement = "com.example." + Guid.NewGuid().ToString("N");
            server.Send("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\"" + entitlement + "\"]}");

            server.Stop();

            Assert.Contains(server.Root.Server.AuditBatches, batch => batch.Audits.Any(audit => audit.Entitlement == entitlement));
        }

        [Fact]
        public void SecondInstanceOnTheSamePipeIsRefused()
        {
            using var server = new PipeServer();
            var secondOutput = new StringWriter();

            // The second instance runs to completion on the test thread while the first still
            // holds the pipe.
            new Program(Options(server.PipeName), secondOutput).RunAsync().Wait();

            Assert.Contains(" is running.\nUnable to serve", secondOutput.ToString());
            Assert.Contains("(PipeAlreadyOpened:True MutexAlreadyExists:True)", secondOutput.ToString());
        }
    }
}
