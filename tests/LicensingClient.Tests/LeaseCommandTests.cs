/*
 * Runs the floating-lease commands against the local licensing server, which refuses them, and
 * against FixedAnswerServer for an empty 500 answer, then checks the error text that is printed.
 * Each InlineData gives the expected request line, followed by the command-line arguments, which
 * are gathered into args.
 */
using System;
using System.Linq;
using Xunit;

namespace Unity.Licensing.Client.Tests
{
    public class LeaseCommandTests
    {
        [Theory]
        [InlineData("POST /v1/license/floating", "--acquire-floating")]
        [InlineData("PUT /v1/license/floating/abc", "--renew-floating", "abc")]
        [InlineData("DELETE /v1/license/floating/abc", "--return-floating", "abc")]
        public void LeaseCommandPrintsTheServersRefusal(string expectedRequest, params string[] args)
        {
            using var root = new ClientTestRoot();

            var output = root.Run(args);

            // All three commands report the same base path, while the server's request log shows
            // the method and the lease id.
            Assert.Contains("Error [403 Forbidden] received from: " + root.Server.BaseUrl + "/v1/license/floating", output);
            Assert.Contains("[Refused]: This licensing server stand-in grants no license.", output);
            Assert.Contains(expectedRequest, root.Server.Requests.ToArray());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("application/problem+json")]
        public void LeaseCommandPrintsAnErrorResponseWithNoBody(string contentType)
        {
            using var root = new ClientTestRoot(withServer: false);
            using var server = new FixedAnswerServer(500, contentType, Array.Empty<byte>());
            // client.log is shared across tests, so its length is taken first and only the text
            // this run appends is checked for exceptions.
            var logLength = ClientTestRoot.ReadLog("client.log").Length;

            var output = root.Run("--acquire-floating");

            Assert.Contains("Error [500 Internal Server Error] received from: " + server.BaseUrl + "/v1/license/floating", output);
            Assert.DoesNotContain("Exception caught", ClientTestRoot.ReadLog("client.log").Substring(logLength));
        }

        [Fact]
        public void LeaseCommandWithoutLicensingUrlPrintsTheConfigurationError()
        {
            using var root = new ClientTestRoot(withServer: false);

            var output = root.Run("--acquire-floating");

            Assert.Contains("Make sure the licensingServiceBaseUrl configuration is a valid URL", output);
        }
    }
}
