using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What answered for a part, and where it came from.
/// </summary>
[JsonConverter(typeof(PartAnswerConverter))]
public sealed record PartAnswer
{
    public required string Value { get; init; }

    public string? Type { get; init; }

    /// <summary>Who provided the answer. See AnswerSources for the values.</summary>
    public string? Source { get; init; } = AnswerSources.Unknown;

    /// <summary>The provider, when the Source alone is not enough.</summary>
    public string? From { get; init; }

    /// <summary>The source and the provider together, as the part records them.</summary>
    public AnswerOrigin Origin => new(Source, From);
}

/// <summary>A source, and the provider when the source alone is not enough.</summary>
public sealed record AnswerOrigin(string? Source, string? From = null)
{
    /// <summary>
    /// Records compare by value, so any new unknown origin equals this one.
    /// </summary>
    public static readonly AnswerOrigin Unknown = new(AnswerSources.Unknown);
}

/// <summary>
/// The values of <see cref="PartAnswer.Source"/>.
/// </summary>
public static class AnswerSources
{
    /// <summary>Typed in by the user.</summary>
    public const string Typed = "typed";

    /// <summary>A slot of the matter. <c>From</c> is the slot.</summary>
    public const string Matter = "matter";

    /// <summary>Returned from a directory system. <c>From</c> is the system.</summary>
    public const string Directory = "directory";

    public const string Earlier = "earlier";

    /// <summary>Worked out rather than supplied.</summary>
    public const string Computed = "computed";

    /// <summary>A value the template states itself.</summary>
    public const string Default = "default";

    /// <summary>We could not say where the value came from.</summary>
    public const string Unknown = "unknown";

    /// <summary>Every source.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Typed, Matter, Directory, Earlier, Computed, Default, Unknown
    ];

    /// <summary>The source and provider for a connector's answer field.</summary>
    public static AnswerOrigin FromConnector(string id)
    {
        // The fixed ids match case-sensitively and are checked before the systems. A system name
        // matches in any case and keeps the case it came in, so "Entra" gives directory from
        // "Entra". A slot that shares a system's name reads as directory.
        return id switch
        {
            null or "" => AnswerOrigin.Unknown,
            "user" => new(Typed),
            "computed" => new(Computed),
            "template" => new(Default),

            // A connector id is either a directory system's name or a client's
            // slot name. The two cannot be told apart by shape, so the bounded
            // set of systems a client can run answers what it is.
            _ when DirectorySystems.Contains(id) => new(Directory, id),
            _ => new(Matter, id)
        };
    }

    /// <summary>Read an origin from the values a part carries. A source that is not one of ours reads as unknown.</summary>
    public static AnswerOrigin Read(string? source, string? from)
    {
        // Sources match case-sensitively, so "Typed" reads as unknown. A blank provider becomes
        // null: ("directory", " ") gives directory with no provider.
        return source is not null && All.Contains(source)
            ? new(source, string.IsNullOrWhiteSpace(from) ? null : from)
            : AnswerOrigin.Unknown;
    }

    // The directory systems a client can run; any other connector id is a matter's slot.
    private static readonly HashSet<string> DirectorySystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "activeDirectory", "directory", "entra"
    };
}
