/*
 * Holds the fields of an application/problem+json error body, which LoggingHttpHandler
 * deserializes for failed responses.
 */
using System.Diagnostics.CodeAnalysis;

namespace Unity.Licensing.Client.Services
{
    [SuppressMessage("ReSharper", "AutoPropertyCanBeMadeGetOnly.Global")]
    internal class ProblemDetails
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public int Status { get; set; }
        public string Detail { get; set; }
        public string Instance { get; set; }
    }
}
