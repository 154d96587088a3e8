/*
 * Loads the two license server certificates embedded as resources, one for legacy .ulf files and
 * one for current license files. Each is loaded on first access and kept in a static field for
 * later calls.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Unity.Licensing.Client.Services.Helpers
{
    internal static class BuiltInCertificates
    {
        static X509Certificate2 k_BuiltInLegacyLicenseServerCertificate;
        static X509Certificate2 k_BuiltInLicenseServerCertificate;

        public static X509Certificate2 BuiltInLegacyLicenseServerCertificate => k_BuiltInLegacyLicenseServerCertificate ?? (k_BuiltInLegacyLicenseServerCertificate = ReadCertificate("Unity.cer"));
        public static X509Certificate2 BuiltInLicenseServerCertificate => k_BuiltInLicenseServerCertificate ?? (k_BuiltInLicenseServerCertificate = ReadCertificate("unity-license.cer"));

        static X509Certificate2 ReadCertificate(string resourceName)
        {
            // The Type overload looks up the resource name in the namespace of Program, so the
            // names passed here are relative to it.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Program), resourceName))
            {
                var content = new StreamReader(stream).ReadToEnd();
                // The resource is read as text, and its ASCII bytes are handed to
                // X509Certificate2.
                var certificate = new X509Certificate2(Encoding.ASCII.GetBytes(content));
                return certificate;
            }
        }
    }
}
