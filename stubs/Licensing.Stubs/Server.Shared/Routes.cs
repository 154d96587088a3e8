/*
 * Stand-in for the licensing server's shared contract library (not served by any registry):
 * fills a route template such as "/v1/license/floating/{leaseToken}" with an escaped value.
 */
using System;

namespace Unity.Licensing.Server.Shared
{
    public static class Routes
    {
        public static string ResolveRoute(string routeTemplate, string parameterName, string value)
        {
            return routeTemplate.Replace("{" + parameterName + "}", Uri.EscapeDataString(value ?? string.Empty));
        }
    }
}
