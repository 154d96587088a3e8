/*
 * Serializes request objects into JSON HTTP bodies and reads JSON or problem+json response bodies
 * back into typed objects with Newtonsoft.Json.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Utilities to help read and write to application/json and application/problem+json http content
    /// </summary>
    public static class HttpExtensions
    {
        private const string k_ApplicationJsonContentType = "application/json";
        private const string k_ApplicationProblemJsonContentType = "application/problem+json";
        /// <summary>
        /// Media types accepted by ReadAsAsync; the default string comparer makes the lookup
        /// case-sensitive, and MediaType excludes parameters such as charset.
        /// </summary>
        private static readonly HashSet<string> k_SupportedTypes = new HashSet<string> {k_ApplicationJsonContentType, k_ApplicationProblemJsonContentType};

        /// <summary>
        /// Serializes the specified request into application/json http content
        /// </summary>
        /// <typeparam name="TRequest">The request to serialize</typeparam>
        /// <param name="request">The object instance</param>
        /// <returns>An application/json http content</returns>
        public static HttpContent CreateJsonRequestContent<TRequest>(this TRequest request)
        {
            // Uses Newtonsoft's default serializer settings, so property names follow the .NET
            // names unless the type carries JSON attributes.
            return new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, k_ApplicationJsonContentType);
        }
        
        /// <summary>
        /// Read response from http content and deserialize it as the type provided
        /// </summary>
        /// <typeparam name="TResponse">The type to deserialize the response to</typeparam>
        /// <param name="content">The http content</param>
        /// <returns>The deserialized response, or null when the content is missing or not JSON</returns>
        public static async Task<TResponse> ReadAsAsync<TResponse>(this HttpContent content) where TResponse : class
        {
            // A missing body, a missing Content-Type header (a null MediaType is not in the set)
            // or any other media type yields null without reading the body, so callers must treat
            // null as no usable response.
            if (content == null || !k_SupportedTypes.Contains(content.Headers.ContentType?.MediaType))
            {
                return null;
            }
            var contentString = await content.ReadAsStringAsync();
            // A problem+json body is deserialized into TResponse just like a normal one; malformed
            // JSON throws from here instead of returning null.
            return JsonConvert.DeserializeObject<TResponse>(contentString);
        }
    }
}
