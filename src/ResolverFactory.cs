/*
 * Delegate that builds an entitlement resolver from a set of license file paths.
 */
using System.Collections.Generic;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client
{
    public delegate IResolver ResolverFactory(IEnumerable<string> licensePaths);
}
