/*
 * Stand-in for the maker's platform library (not served by any registry): the running
 * environment's name and where a named pipe lives on this operating system.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Unity.Licensing.Platform
{
    public static class PlatformHelper
    {
        /// <summary>
        /// Suffix of the remote services configuration address, e.g. "production".
        /// </summary>
        public static string CurrentEnvironment { get; set; } = "production";

        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// The path the pipe has on this system: on Windows \\.\pipe\NAME, elsewhere the Unix domain
        /// socket that .NET creates as CoreFxPipe_NAME in the temp directory.
        /// </summary>
        public static string GetPipeFullPath(string pipeName)
        {
            return IsWindows ? $@"\\.\pipe\{pipeName}" : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        /// <summary>
        /// The name to give NamedPipeServerStream; .NET maps it to the full path above.
        /// </summary>
        public static string GetServerPipePath(string pipeName)
        {
            return pipeName;
        }

        /// <summary>
        /// True when a server is listening on the pipe. On Unix a socket file left behind by a dead
        /// process refuses the connection and does not count.
        /// </summary>
        public static bool PipeIsAlreadyOpened(string pipeName)
        {
            var path = GetPipeFullPath(pipeName);
            if (!File.Exists(path))
            {
                return false;
            }

            if (IsWindows)
            {
                return true;
            }

            using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                try
                {
                    socket.Connect(new UnixDomainSocketEndPoint(path));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
