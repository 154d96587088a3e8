/*
 * Keyed configuration source: the Try form reports whether a key is absent, and the other form
 * returns a supplied default instead.
 */
using System;

namespace Unity.Licensing.Client.Configuration
{
    public interface IServicesConfiguration : IDisposable
    {
        void Initialize();
        bool TryGetConfiguration<T>(string key, out T value);
        T GetConfigurationOrDefault<T>(string key, T defaultValue);
    }
}
