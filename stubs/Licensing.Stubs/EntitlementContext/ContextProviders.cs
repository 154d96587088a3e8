/*
 * Stand-in for the maker's entitlement-context library (not served by any registry): providers of
 * the named values that describe who and where the client runs (user, domain, machine), read from
 * this machine and user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Licensing.EntitlementContext
{
    public interface IContextProvider
    {
        /// <summary>
        /// Identifies this set of values, e.g. in audits.
        /// </summary>
        Guid ContextId { get; }
        IEnumerable<string> Keys { get; }
        bool TryGetValue(string key, out string value);
        /// <summary>
        /// Throws KeyNotFoundException for an unknown key.
        /// </summary>
        string GetValue(string key);
        /// <summary>
        /// A copy of every key and value.
        /// </summary>
        IDictionary<string, string> Dump();
    }

    /// <summary>
    /// A provider over a fixed set of values, read once when it is created.
    /// </summary>
    public abstract class ContextProvider : IContextProvider
    {
        private readonly Lazy<IDictionary<string, string>> m_Values;

        protected ContextProvider()
        {
            m_Values = new Lazy<IDictionary<string, string>>(ReadValues);
        }

        protected abstract IDictionary<string, string> ReadValues();

        public Guid ContextId { get; } = Guid.NewGuid();
        public IEnumerable<string> Keys => m_Values.Value.Keys;
        public bool TryGetValue(string key, out string value) => m_Values.Value.TryGetValue(key, out value);
        public string GetValue(string key) => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"Key '{key}' not found in context");
        public IDictionary<string, string> Dump() => new Dictionary<string, string>(m_Values.Value);
    }

    /// <summary>
    /// Joins its children's values; where two children hold the same key, the first one's value
    /// wins.
    /// </summary>
    public class CompositeContextProvider : IContextProvider
    {
        public List<IContextProvider> ChildProviders { get; } = new List<IContextProvider>();

        public Guid ContextId { get; } = Guid.NewGuid();

        public IEnumerable<string> Keys => ChildProviders.SelectMany(child => child.Keys).Distinct();

        public bool TryGetValue(string key, out string value)
        {
            foreach (var child in ChildProviders)
            {
                if (child.TryGetValue(key, out value))
                {
                    return true;
                }
            }

            value = null;
            return false;
        }

        public string GetValue(string key) => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"Key '{key}' not found in context");

        public IDictionary<string, string> Dump() => Keys.ToDictionary(key => key, GetValue);
    }

    /// <summary>
    /// The user, domain and machine names that the process environment gives.
    /// </summary>
    public class EnvironmentContextProvider : ContextProvider
    {
        protected override IDictionary<string, string> ReadValues()
        {
            return new Dictionary<string, string>
            {
                ["EnvironmentUser"] = Environment.UserName,
                ["EnvironmentDomain"] = Environment.UserDomainName,
                ["EnvironmentMachine"] = Environment.MachineName
            };
        }
    }

    /// <summary>
    /// The signed-in Windows account as DOMAIN\user. No directory server is asked: the stand-in reads
    /// the account from the process environment.
    /// </summary>
    public class ActiveDirectoryUserIdentityContextProvider : ContextProvider
    {
        protected override IDictionary<string, string> ReadValues()
        {
            return new Dictionary<string, string> { ["ActiveDirectoryUser"] = $@"{Environment.UserDomainName}\{Environment.UserName}" };
        }
    }
}
