/*
 * Floating-license lease operations: acquire a lease, then renew or release it by its token;
 * initialization reports failures through an out message.
 */
using System;
using System.Threading.Tasks;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    public interface ILicensingService : IDisposable
    {
        bool TryInitialize(out string errorMessage);
        Task<LicenseLease> AcquireFloatingLease();
        Task<bool> ReleaseFloatingLease(string leaseToken);
        Task<LicenseLease> RenewFloatingLease(string leaseToken);
    }
}
