/*
 * Stand-in for the maker's platform library (not served by any registry): the folders and files
 * that the client reads and writes. The common folder is under the machine's application data and
 * the user folder under the user's; the environment variable LICENSING_CLIENT_DATA_ROOT, when set,
 * moves both under that root (ROOT/common and ROOT/user), so tests and tries leave the real folders
 * alone.
 */
using System;
using System.IO;

namespace Unity.Licensing.Platform.FileSystem
{
    public static class UnityPaths
    {
        public const string DataRootVariable = "LICENSING_CLIENT_DATA_ROOT";
        private const string k_FolderName = "LicensingClient";

        private static string DataRoot => Environment.GetEnvironmentVariable(DataRootVariable);

        public static string UnityCommonDirectory => string.IsNullOrEmpty(DataRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), k_FolderName)
            : Path.Combine(DataRoot, "common");

        public static string UnityUserDirectory => string.IsNullOrEmpty(DataRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), k_FolderName)
            : Path.Combine(DataRoot, "user");

        /// <summary>
        /// The local services configuration, shared by every user of the machine.
        /// </summary>
        public static string ServicesConfigurationFile => Path.Combine(UnityCommonDirectory, "config", "services-config.json");

        /// <summary>
        /// The last remote services configuration downloaded by this user.
        /// </summary>
        public static string CachedRemoteServicesConfigurationFile => Path.Combine(UnityUserDirectory, "config", "remote-services-config.json");

        /// <summary>
        /// A system-wide mutex name on Windows; on other systems .NET shares named mutexes between
        /// processes as they are.
        /// </summary>
        public static string GetMutexPath(string name)
        {
            return PlatformHelper.IsWindows ? @"Global\" + name : name;
        }
    }
}
