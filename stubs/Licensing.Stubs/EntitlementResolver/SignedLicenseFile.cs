/*
 * Stand-in for the maker's entitlement-resolver library (not served by any registry): reads a
 * license file, an XML document signed by the licensing server with an enveloped XML signature
 * over the whole document, and refuses it unless that signature verifies against the server's
 * certificate. The shape it reads:
 *   <License>
 *     <Floating leaseToken="..."/>                                  (floating licenses only)
 *     <EntitlementGroup id="..." groupId="..." validFrom="..." validTo="...">
 *       <Binding key="context key" value="required value"/>        (any number)
 *       <Entitlement id="..."><CustomData>...</CustomData></Entitlement>
 *     </EntitlementGroup>
 *     <Revocation group="identifier of a revoked group"/>
 *     <Signature xmlns="http://www.w3.org/2000/09/xmldsig#">...</Signature>
 *   </License>
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver
{
    public abstract class SignedLicenseFile
    {
        protected SignedLicenseFile(string path, X509Certificate2 certificate)
        {
            Path = path;
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                document.Load(reader);
            }

            if (document.DocumentElement?.LocalName != "License")
            {
                throw new InvalidDataException($"{path} is not a license file");
            }

            VerifySignature(document, certificate, path);

            var root = document.DocumentElement;
            var floating = root.SelectSingleNode("Floating") as XmlElement;
            IsFloatingLicense = floating != null;
            LeaseToken = floating?.GetAttribute("leaseToken");
            EntitlementGroups = root.SelectNodes("EntitlementGroup").Cast<XmlElement>().Select(element => new EntitlementGroup(element, path)).ToList();
            Revocations = root.SelectNodes("Revocation").Cast<XmlElement>().Select(element => element.GetAttribute("group")).ToList();
        }

        private static void VerifySignature(XmlDocument document, X509Certificate2 certificate, string path)
        {
            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
            {
                throw new CryptographicException($"{path} does not carry one signature");
            }

            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signatures[0]);
            var coversDocument = signedXml.SignedInfo.References.Count == 1 && ((Reference)signedXml.SignedInfo.References[0]).Uri == string.Empty;
            if (!coversDocument || !signedXml.CheckSignature(certificate, true))
            {
                throw new CryptographicException($"The signature of {path} does not verify against the license server certificate");
            }
        }

        public string Path { get; }
        public bool IsFloatingLicense { get; }
        public string LeaseToken { get; }
        public IEnumerable<IEntitlementGroup> EntitlementGroups { get; }
        /// <summary>
        /// Identifiers of groups, from any license, that this license withdraws.
        /// </summary>
        public IEnumerable<string> Revocations { get; }

        private class EntitlementGroup : IEntitlementGroup
        {
            private readonly IDictionary<string, string> m_Bindings;

            public EntitlementGroup(XmlElement element, string path)
            {
                Identifier = element.GetAttribute("id");
                EntitlementGroupId = element.GetAttribute("groupId");
                Path = path;
                ValidFrom = ReadDate(element, "validFrom", DateTime.MinValue);
                ValidTo = ReadDate(element, "validTo", DateTime.MaxValue);
                m_Bindings = element.SelectNodes("Binding").Cast<XmlElement>().ToDictionary(b => b.GetAttribute("key"), b => b.GetAttribute("value"));
                Entitlements = element.SelectNodes("Entitlement").Cast<XmlElement>()
                    .Select(e => new Entitlement(e.GetAttribute("id"), e.SelectSingleNode("CustomData") as XmlElement)).ToList();
            }

            private static DateTime ReadDate(XmlElement element, string name, DateTime missing)
            {
                return element.HasAttribute(name)
                    ? DateTime.Parse(element.GetAttribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                    : missing;
            }

            public string Identifier { get; }
            public string EntitlementGroupId { get; }
            public IEnumerable<Entitlement> Entitlements { get; }
            public string Path { get; }
            public DateTime ValidFrom { get; }
            public DateTime ValidTo { get; }

            public bool IsValidAt(DateTime utcTime) => ValidFrom <= utcTime && utcTime <= ValidTo;

            /// <summary>
            /// Valid when the context holds every bound key with the bound value.
            /// </summary>
            public bool IsValidInContext(IContextProvider context)
            {
                return m_Bindings.All(binding => context != null && context.TryGetValue(binding.Key, out var value) && value == binding.Value);
            }
        }
    }
}
