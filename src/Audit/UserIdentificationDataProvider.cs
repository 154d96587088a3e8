/*
 * Maps an entitlement context to the user and machine identifiers stamped on remote audit batches.
 */
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit
{
    public delegate (string UserIdentifier, string MachineIdentifier) UserIdentificationDataProvider(IContextProvider contextProvider);
}
