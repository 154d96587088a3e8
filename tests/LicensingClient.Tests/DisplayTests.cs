/*
 * Runs the client's command-line modes through ClientTestRoot.Run and checks the printed text, the
 * licensing server's recorded requests and the shared client.log. Each test builds its own
 * ClientTestRoot, which sets a fresh data root and, unless told otherwise, starts a local
 * licensing server and points the services configuration at it. Tests that need license files
 * write them with WriteForgedLicense, either to a custom path or to the default user or common
 * licenses folders under that root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Unity.Licensing.Platform.FileSystem;
using Xunit;

namespace Unity.Licensing.Client.Tests
{
    public class DisplayTests
    {
        // A license-shaped file signed with a key made here, not the licensing server's.
        private static string WriteForgedLicense(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Whitespace is kept so that the saved text matches the text the signature digest was
            // computed over.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<License><EntitlementGroup id=\"g1\" groupId=\"forged\" validFrom=\"2000-01-01T00:00:00Z\" validTo=\"2999-01-01T00:00:00Z\"><Entitlement id=\"everything\"/></EntitlementGroup></License>");
            // A new key on each call means the signature verifies only against this key, so a
            // client that checks license signatures should reject the file.
            using var key = RSA.Create(2048);
            var signedXml = new SignedXml(document) { SigningKey = key };
            // The empty URI references the whole document, and the enveloped transform leaves the
            // Signature element out of the digest so that it can be appended inside the root
            // afterwards.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            document.Save(path);
            return path;
        }

        [Fact]
        public void ShowContextPrintsThisMachinesValues()
        {
            using var root = new ClientTestRoot();

            var output = root.Run("--showContext");

            // The context is printed as tab-separated name and value pairs, and these two come
            // from the test process itself.
            Assert.Contains("EnvironmentUser\t" + Environment.UserName, output);
            Assert.Contains("EnvironmentMachine\t" + Environment.MachineName, output);
            Assert.EndsWith("Exiting..." + Environment.NewLine, output);
        }

        [Fact]
        public void ShowAllEntitlementsRefusesFilesThatAreNotValidLicenses()
        {
            using var root = new ClientTestRoot();
            // Three kinds of bad input: a file signed with an unknown key, well-formed XML that is
            // not a license, and a path that is never created.
            var forged = WriteForgedLicense(Path.Combine(root.Root, "forged.xml"));
            var notLicense = Path.Combine(root.Root, "notlicense.xml");
            File.WriteAllText(notLicense, "<Settings/>");
            var missing = Path.Combine(root.Root, "missing.xml");

            var output = root.Run("--showAllEntitlements", "--license", forged, notLicense, missing);

            Assert.Contains($"Using custom licenses at {forged},{notLicense},{missing}", output);
            Assert.DoesNotContain("EntitlementGroupId", output);
            // client.log lies under the test binary folder rather than the per-test root, so it
            // keeps text from earlier tests; each path here includes this root's GUID folder,
            // which ties the matched lines to this run.
            var log = ClientTestRoot.ReadLog("client.log");
            Assert.Contains("Exception caught while parsing license " + forged, log);
            Assert.Contains("Exception caught while parsing license " + notLicense, log);
        }

        [Fact]
        public void ShowEntitlementsFromDefaultLocationsListsNoForgedGroup()
        {
            using var root = new ClientTestRoot();
            var forged = WriteForgedLicense(Path.Combine(UnityPaths.UnityUserDirectory, "licenses", "forged.xml"));

            var output = root.Run("--showEntitlements");

            Assert.Contains("Using default licenses at", output);
            Assert.DoesNotContain("EntitlementGroupId", output);
            Assert.Contains("Exception caught while parsing license " + forged, ClientTestRoot.ReadLog("client.log"));
        }

        [Fact]
        public void SameLicenseNameInTwoDefaultLocationsIsReportedAsConflict()
        {
            using var root = new ClientTestRoot();
            // The same file name in both the common and the user folder is what causes the
            // conflict.
            WriteForgedLicense(Path.Combine(UnityPaths.UnityCommonDirectory, "licenses", "a.xml"));
            WriteForgedLicense(Path.Combine(UnityPaths.UnityUserDirectory, "licenses", "a.xml"));

            var output = root.Run("--showEntitlements");

            // The conflict message comes first and the run stops without the usual Exiting...
            // line.
            Assert.StartsWith("Conflicting license files found in the default license locations", output);
            Assert.DoesNotContain("Exiting...", output);
        }

        [Fact]
        public void SyncEntitlementsReportsTheServersRefusal()
        {
            using var root = new ClientTestRoot();

            var output = root.Run("--syncEntitlements");

            Assert.Contains("Entitlement sync failed, see the log", output);
            // The default server refuses sync, and its request log shows that the client posted to
            // the sync endpoint.
            Assert.Contains("POST /v1/license/sync", root.Server.Requests.ToArray());
        }

        [Fact]
        public void SyncEntitlementsExtractsAnArchiveWithFoldersAgain()
        {
            using var root = new ClientTestRoot(withServer: false);
            var archive = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed; disposing
            // the archive writes its central directory, so ToArray has to come after this block.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry("group/");
                using var writer = new StreamWriter(zip.CreateEntry("group/note.txt").Open());
                writer.Write("synced");
            }
            using var server = new FixedAnswerServer(200, "application/zip", archive.ToArray());

            Assert.Contains("Entitlements synced", root.Run("--syncEntitlements"));
            // A second sync, extracting over the folder and file left by the first, must also
            // succeed.
            Assert.Contains("Entitlements synced", root.Run("--syncEntitlements"));
            Assert.Equal("synced", File.ReadAllText(Path.Combine(UnityPaths.UnityUserDirectory, "licenses", "group", "note.txt")));
        }

        [Fact]
        public void SyncEntitlementsWithoutLicensingUrlPrintsTheConfigurationError()
        {
            // Without a server no configuration file is written, so no licensing URL can be found.
            using var root = new ClientTestRoot(withServer: false);

            var output = root.Run("--syncEntitlements");

            Assert.Contains("Failed to acquire Licensing Service URL from configuration", output);
        }
    }
}
