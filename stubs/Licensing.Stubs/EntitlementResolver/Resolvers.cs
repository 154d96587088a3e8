/*
 * Stand-in for the maker's entitlement-resolver library (not served by any registry): answers which
 * entitlement groups the license files on this machine hold, and which of them are valid in a
 * context and at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver
{
    public interface IResolver
    {
        IEnumerable<IEntitlementGroup> GetAllEntitlementGroups();
        IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext(IContextProvider context);
        /// <summary>
        /// True when it holds a group that is valid now.
        /// </summary>
        bool IsCurrentlyActive();
    }

    public interface IEntitlementGroup
    {
        /// <summary>
        /// This grant's own identifier.
        /// </summary>
        string Identifier { get; }
        /// <summary>
        /// The kind of grant (e.g. a product) that several groups may share.
        /// </summary>
        string EntitlementGroupId { get; }
        IEnumerable<Entitlement> Entitlements { get; }
        /// <summary>
        /// The license file the group comes from.
        /// </summary>
        string Path { get; }
        DateTime ValidFrom { get; }
        DateTime ValidTo { get; }
        bool IsValidAt(DateTime utcTime);
        bool IsValidInContext(IContextProvider context);
    }

    public class Entitlement
    {
        public Entitlement(string identifier, XmlElement customData)
        {
            Identifier = identifier;
            CustomData = customData;
        }

        public string Identifier { get; }
        /// <summary>
        /// Free XML that the license attaches to the entitlement, or null.
        /// </summary>
        public XmlElement CustomData { get; }
    }

    /// <summary>
    /// Answers from the groups that its resolvers give; the same base serves every resolver here.
    /// </summary>
    public abstract class ResolverBase : IResolver
    {
        public abstract IEnumerable<IEntitlementGroup> GetAllEntitlementGroups();

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext(IContextProvider context)
        {
            return GetAllEntitlementGroups().Where(group => group.IsValidInContext(context));
        }

        public virtual bool IsCurrentlyActive()
        {
            var now = DateTime.UtcNow;
            return GetAllEntitlementGroups().Any(group => group.IsValidAt(now));
        }
    }

    /// <summary>
    /// Joins its children's groups in the order the children were added.
    /// </summary>
    public class CompositeResolver : ResolverBase
    {
        public List<IResolver> ChildResolvers { get; } = new List<IResolver>();

        public override IEnumerable<IEntitlementGroup> GetAllEntitlementGroups() => ChildResolvers.SelectMany(child => child.GetAllEntitlementGroups());

        public override bool IsCurrentlyActive() => ChildResolvers.Any(child => child.IsCurrentlyActive());
    }

    /// <summary>
    /// The process-wide resolver: it answers through its current inner resolver, which the program
    /// replaces as license files change, and holds the context that requests are answered in. With
    /// no inner resolver it holds no group.
    /// </summary>
    public class StatefulEntitlementResolver : ResolverBase
    {
        public static StatefulEntitlementResolver Instance { get; } = new StatefulEntitlementResolver();

        public IResolver Resolver { get; set; }

        public IContextProvider Context { get; set; }

        public override IEnumerable<IEntitlementGroup> GetAllEntitlementGroups() => Resolver?.GetAllEntitlementGroups() ?? Enumerable.Empty<IEntitlementGroup>();

        public override bool IsCurrentlyActive() => Resolver?.IsCurrentlyActive() ?? false;
    }
}
