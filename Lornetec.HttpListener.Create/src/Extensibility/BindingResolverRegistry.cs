using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// The binding resolvers plugins have registered, and the one that answers each entity path.
///
/// A resolver names the paths it answers outright and the prefixes of the families of paths it
/// answers. No path or family may be answered by two resolvers; adding one that would be throws,
/// naming both.
/// </summary>
public sealed class BindingResolverRegistry
{
    private readonly List<IBindingResolver> _resolvers = new();
    private readonly Dictionary<string, IBindingResolver> _byPath = new(StringComparer.Ordinal);
    private readonly List<(string Prefix, IBindingResolver Resolver)> _byPrefix = new();

    /// <param name="resolvers">The resolvers registered by plugins, in registration order.</param>
    public BindingResolverRegistry(IEnumerable<IBindingResolver> resolvers)
    {
        // The given order becomes the order Find falls back through.
        foreach (var resolver in resolvers)
            Add(resolver);
    }

    /// <summary>The resolvers, in the order a path is offered to them.</summary>
    public IReadOnlyList<IBindingResolver> Resolvers => _resolvers;

    /// <summary>
    /// Adds a resolver, in the order it will be asked about a path.
    ///
    /// Throws when its id is already registered, when one of its prefixes does not end in a dot,
    /// or when one of its paths or prefixes is already answered by another resolver.
    /// </summary>
    /// <param name="resolver">The resolver to add.</param>
    public void Add(IBindingResolver resolver)
    {
        if (_resolvers.Any(known => known.Id == resolver.Id))
            throw new ArgumentException($"A binding resolver '{resolver.Id}' is already registered.", nameof(resolver));

        // A prefix must end in a dot so it takes whole segments: "matter." covers "matter.client"
        // but not "matters.client".
        var shutAlike = resolver.Prefixes.FirstOrDefault(prefix => !prefix.EndsWith('.'));
        if (shutAlike is not null)
            throw new ArgumentException($"'{shutAlike}' is not a family of paths: a prefix ends in a dot.", nameof(resolver));

        // Only earlier resolvers are in _byPath, so a path this resolver lists twice is not
        // refused here.
        var taken = resolver.Paths.FirstOrDefault(_byPath.ContainsKey);
        if (taken is not null)
            throw new ArgumentException($"'{taken}' is answered by both '{_byPath[taken].Id}' and '{resolver.Id}'.", nameof(resolver));

        // A path under a family another resolver answers is refused, naming that family.
        var underFamily = resolver.Paths
            .Select(path => (Path: path, Family: Family(path)))
            .FirstOrDefault(named => named.Family is not null);
        // Family only sees prefixes of earlier resolvers, because this resolver's own prefixes are
        // added after every check. Its paths may therefore sit under its own prefixes.
        if (underFamily.Family is { } family)
            throw new ArgumentException($"'{underFamily.Path}' is under '{family.Prefix}', which '{family.Resolver.Id}' answers.", nameof(resolver));

        foreach (var prefix in resolver.Prefixes)
        {
            var collision = _byPath.Keys.FirstOrDefault(path => path.StartsWith(prefix, StringComparison.Ordinal));
            if (collision is not null)
                throw new ArgumentException($"'{prefix}' would take '{collision}', which '{_byPath[collision].Id}' answers.", nameof(resolver));

            // Overlap is checked both ways, so "party." and "party.address." collide whichever is
            // registered first.
            var overlap = _byPrefix.FirstOrDefault(known =>
                known.Prefix.StartsWith(prefix, StringComparison.Ordinal)
                || prefix.StartsWith(known.Prefix, StringComparison.Ordinal));
            if (overlap.Resolver is not null)
                throw new ArgumentException($"'{prefix}' and '{overlap.Prefix}' ({overlap.Resolver.Id}) overlap.", nameof(resolver));
        }

        // Every check runs before any collection changes, so a throw leaves the registry exactly
        // as it was.
        _resolvers.Add(resolver);
        foreach (var path in resolver.Paths)
            _byPath[path] = resolver;
        foreach (var prefix in resolver.Prefixes)
            _byPrefix.Add((prefix, resolver));
    }

    /// <summary>Whether some resolver answers this path.</summary>
    public bool Knows(string entityPath) => Find(entityPath) is not null;

    /// <summary>The value the resolver answering a path gives for it; null when none answers it.</summary>
    /// <param name="entityPath">The path to resolve.</param>
    /// <param name="context">What the ask is made of.</param>
    public string? Resolve(string entityPath, BindingContext context) => Find(entityPath)?.Resolve(entityPath, context);

    /// <summary>Likewise, the items the resolver answering a path gives for it; null when none answers it.</summary>
    /// <param name="entityPath">The path to resolve.</param>
    /// <param name="context">What the ask is made of.</param>
    public IReadOnlyList<IReadOnlyDictionary<string, string>>? ResolveItems(string entityPath, BindingContext context) =>
        Find(entityPath)?.ResolveItems(entityPath, context);

    private IBindingResolver? Find(string entityPath)
    {
        if (!_byPath.TryGetValue(entityPath, out var resolver))
        {
            // No resolver names the path itself: the family it falls under decides, or else the
            // first resolver that answers it.
            var family = Family(entityPath);

            // Under a family, only that family's resolver is asked; if it declines, the result is
            // null and no other resolver is tried. Outside every family, the first resolver in
            // registration order that answers wins.
            return (family is null
                ? _resolvers.FirstOrDefault(known => known.Answers(entityPath))
                : family.Value.Resolver.Answers(entityPath) ? family.Value.Resolver : null);
        }

        return resolver;
    }

    /// <summary>The family a path falls under, by the first registered prefix it starts with; null when none.</summary>
    private (string Prefix, IBindingResolver Resolver)? Family(string entityPath)
    {
        // The overlap check in Add lets at most one registered prefix match a path, so the first
        // match is the only one.
        var family = _byPrefix.FirstOrDefault(family => entityPath.StartsWith(family.Prefix, StringComparison.Ordinal));

        // A default tuple, with a null Resolver, means no prefix matched.
        return family.Resolver is null ? null : family;
    }
}
