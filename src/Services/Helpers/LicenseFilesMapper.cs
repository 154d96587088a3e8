/*
 * Turns license file paths into parsed license objects, sorted by extension. Files ending in .ulf
 * become legacy licenses and files ending in .xml become current ones, each checked against its
 * matching built-in certificate. Files of other types are logged and skipped. A file whose parsing
 * throws is logged and left out, so one bad file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.LegacyLicense;
using log4net;

namespace Unity.Licensing.Client.Services.Helpers
{
    internal static class LicenseFilesMapper
    {
        static readonly ILog k_Log = LogManager.GetLogger(typeof(LicenseFilesMapper));

        public static Result MapLicenseFilesToResult(IEnumerable<string> files, bool ignoreLegacyLicenseFiles = false)
        {
            var result = new Result();

            foreach (var file in files)
            {
                try
                {
                    var extension = Path.GetExtension(file);
                    // The match is case-sensitive, so a file ending in .XML falls to the default
                    // branch and is skipped.
                    switch (extension)
                    {
                        // legacy licences, keep for backward compatibilities
                        case ".ulf":
                        {
                            if (ignoreLegacyLicenseFiles)
                            {
                                // Moves on to the next file, dropping the legacy file without a
                                // log entry.
                                continue;
                            }

                            result.LegacyLicenses.Add(new LegacyUnityLicense(file, BuiltInCertificates.BuiltInLegacyLicenseServerCertificate));
                            break;
                        }
                        case ".xml":
                        {
                            result.Licenses.Add(new UnityLicense(file, BuiltInCertificates.BuiltInLicenseServerCertificate));
                            break;
                        }
                        default:
                        {
                            k_Log.Warn($"Skipping unsupported license file type ({extension}): {file}");
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    k_Log.Error($"Exception caught while parsing license {file}", e);
                }
            }

            return result;
        }

        internal class Result
        {
            /// <summary>
            /// Both lists start empty and are never null, so a run with no usable files returns an
            /// empty result.
            /// </summary>
            public List<LegacyUnityLicense> LegacyLicenses { get; } = new List<LegacyUnityLicense>();
            public List<UnityLicense> Licenses { get; } = new List<UnityLicense>();
        }
    }
}
