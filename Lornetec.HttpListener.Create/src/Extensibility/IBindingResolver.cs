namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// One place a field's value comes from: a <c>{matter.*}</c>, <c>{person.*}</c> or
/// <c>{current.*}</c> path resolved against the chosen matter, a person, or now.
///
/// Resolvers are functions, not poll handlers - "what is the client number of the matter" is a
/// pure read against whatever provider backs the matter.
/// </summary>
public interface IBindingResolver
{
    /// <summary>The resolver's id - unique on the installation.</summary>
    string Id { get; }

    /// <summary>The name an administrator sees when wiring a field to a path.</summary>
    string Label { get; }

    /// <summary>The paths this resolver answers for.</summary>
    IReadOnlyCollection<string> Paths { get; }

    /// <summary>
    /// Paths this resolver answers for by extension - any path starting with one of these - for
    /// when it is value-driven (the parties list) rather than a name set up front.
    /// </summary>
    IReadOnlyCollection<string> Prefixes => [];

    /// <summary>Whether <paramref name="entityPath"/> is one of this resolver's paths - exact or, where declared, by prefix.</summary>
    bool Answers(string entityPath) => Paths.Contains(entityPath)
        || Prefixes.Any(prefix => entityPath.Length > prefix.Length
            && entityPath.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Answers the path, or null when the provider has nothing for the current context - in which
    /// case the field is left empty.
    /// </summary>
    string? Resolve(string entityPath, BindingContext context);

    /// <summary>
    /// The path's members when the answer is a list rather than a value - the parties on the
    /// matter, one dictionary per role holder - so a <c>&lt;w:repeat&gt;</c> in the document can
    /// draw a paragraph per answer. Null where the path answers one value (and for the many
    /// resolvers that do not model lists).
    /// </summary>
    IReadOnlyList<IReadOnlyDictionary<string, string>>? ResolveItems(string entityPath, BindingContext context) => null;
}
