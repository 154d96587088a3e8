/*
 * Deletes license files whose entitlements have all expired from the given locations. It maps the
 * files, logs their paths, deletes each one that qualifies and counts the successes, so a single
 * undeletable file does not stop the rest.
 */
using Unity.Licensing.Client.Services.Helpers;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// Helper to cleanup expired license files
    /// </summary>
    public static class ExpiredLicenseFileCleaner
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ExpiredLicenseFileCleaner));

        /// <summary>
        /// Cleanup expired license files at the provided file paths.
        /// </summary>
        /// <param name="licenseFiles">The directory paths that contains the license files to process</param>
        public static void Clean(IEnumerable<string> licenseFiles)
        {
            var mappingResult = LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, true);
            k_Log.Info($"Start cleaning expired license file(s): {Environment.NewLine}{string.Join(Environment.NewLine, mappingResult.Licenses.Select(x => x.Path))}");

            var nbFileDeleted = 0;

            foreach (var licensePath in mappingResult.Licenses.Where(IsLicenseDeletable).Select(l => l.Path))
            {
                k_Log.Info($"Deleting {licensePath}");
                try
                {
                    File.Delete(licensePath);
                    nbFileDeleted++;
                }
                catch (Exception e)
                {
                    // Any exception is logged as a warning and the file is skipped, leaving it out
                    // of the count.
                    k_Log.Warn($"Unable to delete {licensePath}. This file is ignored", e);
                }
            }

            k_Log.Info($"Cleanup finished successfully, deleted {nbFileDeleted} expired license file(s)");
        }

        private static bool IsLicenseDeletable(UnityLicense license)
        {
            // A license is deletable only if it has no revocations and every entitlement group is
            // past both ValidFrom and ValidTo; a license with no groups and no revocations also
            // qualifies, because All is true on an empty sequence.
            return (license.Revocations == null || !license.Revocations.Any()) &&
                   license.EntitlementGroups.All(x => x.ValidFrom < DateTime.UtcNow && x.ValidTo < DateTime.UtcNow);
        }
    }
}
