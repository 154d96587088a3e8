/*
 * Stand-in for the maker's entitlement-resolver library (not served by any registry): the current
 * (.xml) and legacy (.ulf) license files, both read and verified by SignedLicenseFile, and the
 * resolvers over them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Unity.Licensing.EntitlementResolver.License
{
    public class UnityLicense : SignedLicenseFile
    {
        public UnityLicense(string path, X509Certificate2 certificate) : base(path, certificate)
        {
        }
    }

    /// <summary>
    /// The groups of all its licenses, less those that any of them revokes.
    /// </summary>
    public class UnityLicenseResolver : ResolverBase
    {
        private readonly IReadOnlyList<UnityLicense> m_Licenses;

        public UnityLicenseResolver(IEnumerable<UnityLicense> licenses)
        {
            m_Licenses = licenses.ToList();
        }

        public override IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
        {
            var revoked = new HashSet<string>(m_Licenses.SelectMany(license => license.Revocations));
            return m_Licenses.SelectMany(license => license.EntitlementGroups).Where(group => !revoked.Contains(group.Identifier));
        }
    }
}

namespace Unity.Licensing.EntitlementResolver.LegacyLicense
{
    public class LegacyUnityLicense : SignedLicenseFile
    {
        public LegacyUnityLicense(string path, X509Certificate2 certificate) : base(path, certificate)
        {
        }
    }

    public class LegacyUnityLicenseResolver : ResolverBase
    {
        private readonly LegacyUnityLicense m_License;

        public LegacyUnityLicenseResolver(LegacyUnityLicense license)
        {
            m_License = license;
        }

        public override IEnumerable<IEntitlementGroup> GetAllEntitlementGroups() => m_License.EntitlementGroups;
    }
}
