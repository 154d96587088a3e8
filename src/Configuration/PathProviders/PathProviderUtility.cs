/*
 * Lists license file paths found in a set of directories. For each directory, the .xml files in
 * its licenses subfolder come first, then the .ulf files directly inside it. Directories that do
 * not exist contribute nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ILog = log4net.ILog;

namespace Unity.Licensing.Client.Configuration.PathProviders
{
    using Unity.Licensing.Platform.FileSystem;

    internal static class PathProviderUtility
    {
        public const string LegacyLicenseFileExtension = ".ulf";
        public const string LicenseFileExtension = ".xml";
        /// <summary>
        /// Scans the common and user directories again each time the property is read.
        /// </summary>
        public static IEnumerable<string> DefaultLicenseFilePaths => GetAllLicenseFilePaths(UnityPaths.UnityCommonDirectory, UnityPaths.UnityUserDirectory);
        public static IEnumerable<string> GetAllLicenseFilePaths(params string[] directoryPaths)
        {
            var licensePaths = Enumerable.Empty<string>();
            foreach (var directoryPath in directoryPaths)
            {
                // Both helpers run here inside the loop, so each directory is listed when
                // GetAllLicenseFilePaths is called, not when the result is enumerated. A directory
                // passed twice yields its files twice.
                licensePaths = licensePaths
                    .Concat(GetLicenseFilePaths(directoryPath))
                    .Concat(GetLegacyLicenseFilePaths(directoryPath));
            }

            return licensePaths;
        }

        private static IEnumerable<string> GetLegacyLicenseFilePaths(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                return Enumerable.Empty<string>();
            }

            var licensePaths = Directory.GetFiles(directoryPath, $"*{LegacyLicenseFileExtension}");

            return licensePaths;
        }

        /// <summary>
        /// Null when no license file name stands in more than one default location; otherwise a
        /// report that lists each such name with its paths.
        /// </summary>
        public static string GetConflictingLicenseLocations()
        {
            var conflicts = DefaultLicenseFilePaths
                .GroupBy(Path.GetFileName)
                .Where(group => group.Count() > 1)
                .Select(group => $"\t{group.Key}: {string.Join(", ", group)}")
                .ToList();

            return conflicts.Count == 0
                ? null
                : $"Conflicting license files found in the default license locations, remove all but one of each:\n{string.Join("\n", conflicts)}";
        }

        public const string LicensesDirectoryName = "licenses";
        
        private static IEnumerable<string> GetLicenseFilePaths(string directoryPath)
        {
            var licensesDirectoryPath = Path.Combine(directoryPath, LicensesDirectoryName);
            if (!Directory.Exists(licensesDirectoryPath))
            {
                return Enumerable.Empty<string>();
            }

            var licensePaths = Directory.GetFiles(licensesDirectoryPath, $"*{LicenseFileExtension}");
            return licensePaths;
        }
    }
}
