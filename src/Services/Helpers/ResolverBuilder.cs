/*
 * Builds the composite resolver from mapped license files. Each currently active legacy license
 * becomes its own child resolver, and the accepted current licenses share one UnityLicenseResolver
 * that is added after them. A non-floating license is accepted when it has any revocation or an
 * entitlement group that is valid now. A floating license also needs a non-blank lease token and
 * remote licensing enabled. The caller's callbacks can veto its token or be told that a lapsed
 * token is stale. The composite is returned even when it has no children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.LegacyLicense;

namespace Unity.Licensing.Client.Services.Helpers
{
    internal static class ResolverBuilder
    {
        static readonly ILog k_Log = LogManager.GetLogger(typeof(ResolverBuilder));

        /// <summary>
        /// Both callbacks are optional; with no check callback, every floating license that has a
        /// currently valid group is accepted.
        /// </summary>
        public static IResolver BuildResolverFromMappingResult(
            LicenseFilesMapper.Result mapperResult,
            bool isRemoteLicensingEnabled,
            Func<string, bool> isFloatingTokenActive = null,
            Action<string> removeStaleTrackingToken = null)
        {
            k_Log.Info("Rebuilding resolvers from local files");
            var stopWatch = Stopwatch.StartNew();

            var resolver = new CompositeResolver();

            foreach (var legacyResolver in BuildLegacyResolvers(mapperResult.LegacyLicenses))
            {
                resolver.ChildResolvers.Add(legacyResolver);
            }

            var unityResolver = BuildResolver(mapperResult.Licenses, isRemoteLicensingEnabled, isFloatingTokenActive, removeStaleTrackingToken);
            if (unityResolver != null)
            {
                resolver.ChildResolvers.Add(unityResolver);
            }

            // The count covers every mapped file, including those rejected during the build.
            k_Log.Info($"Processed {mapperResult.LegacyLicenses.Count + mapperResult.Licenses.Count} license files in {stopWatch.Elapsed}");

            return resolver;
        }

        static IEnumerable<LegacyUnityLicenseResolver> BuildLegacyResolvers(IEnumerable<LegacyUnityLicense> legacyLicenses)
        {
            var legacyResolvers = new List<LegacyUnityLicenseResolver>();

            foreach (LegacyUnityLicense legacyLicense in legacyLicenses)
            {
                k_Log.Info($"Processing legacy license {legacyLicense.Path}");
                var legacyResolver = new LegacyUnityLicenseResolver(legacyLicense);

                // If the legacy license is currently active, add it to the list of resolvers. Skip it otherwise.
                if (legacyResolver.IsCurrentlyActive())
                {
                    legacyResolvers.Add(legacyResolver);
                    continue;
                }
                k_Log.Info($"Skipping inactive legacy license: {legacyLicense.Path}");
            }
            return legacyResolvers;
        }

        static UnityLicenseResolver BuildResolver(
            IEnumerable<UnityLicense> licenses,
            bool isRemoteLicensingEnabled,
            Func<string, bool> isFloatingTokenActive,
            Action<string> removeStaleTrackingToken)
        {
            var licensesForResolver = new List<UnityLicense>();

            foreach (var license in licenses)
            {
                k_Log.Info($"Processing license {license.Path}");

                // Every path in this block ends in continue, so floating licenses never reach the
                // non-floating check below.
                if (license.IsFloatingLicense)
                {
                    // Do not process license if the license is floating but we don't have a lease token
                    if (string.IsNullOrWhiteSpace(license.LeaseToken))
                    {
                        k_Log.Error($"Floating license should not have an empty lease token");
                        continue;
                    }

                    // Do not process license if the license is floating but the client don't have the license server information in the configuration
                    if (!isRemoteLicensingEnabled)
                    {
                        k_Log.Info($"Ignoring license: this license is a floating license but the server informations are not found in the configuration");
                        continue;
                    }

                    // Floating license should be accounted for only if the token is valid
                    if(license.EntitlementGroups.Any(group => group.IsValidAt(DateTime.UtcNow)))
                    {
                        if (isFloatingTokenActive == null)
                        {
                            licensesForResolver.Add(license);
                            continue;
                        }

                        if (isFloatingTokenActive(license.LeaseToken))
                        {
                            licensesForResolver.Add(license);
                            continue;
                        }
                        // A token rejected by the callback is skipped without calling
                        // removeStaleTrackingToken.
                        k_Log.Info($"Ignoring license: token {license.LeaseToken} is not marked as active");
                        // This license is not valid, no need to do other checks skip it
                        continue;
                    }

                    // the license is a floating license, but the token is not valid
                    // if the license has any revocations, keep the license
                    if (license.Revocations.Any())
                    {
                        licensesForResolver.Add(license);
                        continue;
                    }

                    // Reached only for a floating license with no currently valid group and no
                    // revocation, such as one whose only group has expired; its token is reported
                    // as stale when the callback is supplied.
                    removeStaleTrackingToken?.Invoke(license.LeaseToken);

                    // Skip the license if none of the previous conditions are valid
                    continue;
                }

                // if the license has any revocations, or it any valid entitlement group, its istelf is considered valid
                if (license.Revocations.Any() || license.EntitlementGroups.Any(group => group.IsValidAt(DateTime.UtcNow)))
                {
                    licensesForResolver.Add(license);
                }
                else
                {
                    k_Log.Info($"Ignoring license: this license does not contain any currently valid entitlement nor any revocation");
                }
            }

            // Returning null lets the caller add no UnityLicenseResolver at all when nothing was
            // accepted.
            if (licensesForResolver.Count == 0)
            {
                k_Log.Debug($"Found no valid unity license files, skipping {nameof(UnityLicenseResolver)}");
                return null;
            }

            return new UnityLicenseResolver(licensesForResolver);
        }
    }
}
