/*
 * Test helper: gives each test its own data root (LICENSING_CLIENT_DATA_ROOT) and, when asked, a
 * licensing-server stand-in on a free loopback port that the local services configuration points at.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Unity.Licensing.Platform.FileSystem;
using LicensingServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Unity.Licensing.Client.Tests
{
    internal sealed class ClientTestRoot : IDisposable
    {
        public ClientTestRoot(bool withServer = true, string extraConfiguration = "")
        {
            Root = Path.Combine(Path.GetTempPath(), "lc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(UnityPaths.DataRootVariable, Root);
            if (!withServer)
            {
                return;
            }

            Server = new LicensingServerStandIn(FreePort());
            Server.Start();
            Configure($"\"servicesConfigBaseUrl\":\"{Server.BaseUrl}/config/\"{extraConfiguration}");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Writes the local services configuration with these JSON members.
        /// </summary>
        public static void Configure(string members)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UnityPaths.ServicesConfigurationFile));
            File.WriteAllText(UnityPaths.ServicesConfigurationFile, "{" + members + "}");
        }

        public string Root { get; }

        public LicensingServerStandIn Server { get; }

        public string Run(params string[] args)
        {
            var output = new StringWriter();
            Program.Launch(args, output);
            return output.ToString();
        }

        /// <summary>
        /// A log that has not been written yet reads as empty.
        /// </summary>
        public static string ReadLog(string fileName)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "logs", fileName);
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        public void Dispose()
        {
            Server?.Dispose();
            Environment.SetEnvironmentVariable(UnityPaths.DataRootVariable, null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
