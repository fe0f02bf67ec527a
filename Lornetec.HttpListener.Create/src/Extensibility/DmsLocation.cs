namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>Where something lives, naming what can find it.</summary>
/// <remarks>
/// <para>
/// A Create-local file is a path. A filesystem is not the only kind of place there is; there are 
/// many, and each wants telling apart — so a location names the connector that can reach it rather than guessing from how it looks. 
/// That is what this is for: one notion of location a connector can be asked about, so that nothing that 
/// holds a location has to say which system it is from.
/// </para>
/// </remarks>
/// <param name="TargetId">Which kind of place this is — a <c>DmsTarget</c>'s id, so that the part
/// before the colon names a thing rather than a string that happens to spell one.</param>
/// <param name="Locator">Named so because it is not always a path.</param>
public sealed record DmsLocation(string TargetId, string Locator)
{
    /// <summary>The part that says which place this is, and can be found again from.</summary>
    /// <remarks>Colon-separated rather than a scheme: <see cref="Parse"/> does not read an address
    /// such as <c>https://</c> as naming a connector.</remarks>
    public string Qualified => $"{TargetId}:{Locator}";

    /// <summary>Null when the text is empty or names no location.</summary>
    /// <remarks>A path can have a colon in it on Windows (<c>C:\</c>), and such a path is treated
    /// as a path; text that does not name a connector is read as an unqualified locator.</remarks>
    public static DmsLocation? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Only the first colon splits: "imanage:a:b" gives target "imanage" and locator "a:b". An
        // empty locator ("demo:") is not qualified and falls through to FromBare.
        int colon = text.IndexOf(':', StringComparison.Ordinal);
        if (colon >= 2 &&                       // `C:\` is a drive, and is not asking anything
            colon < text.Length - 1 &&
            IsTargetId(text[..colon]) &&
            !text.AsSpan(colon + 1).StartsWith("//", StringComparison.Ordinal))
        {
            // The target id is not checked against DmsTargetIds, so "foo:bar" parses. An
            // upper-case prefix such as "Demo:x" is not an id and is read bare.
            return new DmsLocation(text[..colon], text[(colon + 1)..]);
        }

        return FromBare(text);
    }

    /// <summary>Reads an unqualified locator, which is what the settings stored before the
    /// connectors existed — so what was already configured has to keep resolving rather than go missing.</summary>
    /// <remarks>An HTTPS address is taken as Microsoft 365's, and an absolute path as the demo's; anything
    /// else is not a location at all, and is reported as that rather than guessed at one way or the other.</remarks>
    public static DmsLocation? FromBare(string? locator)
    {
        if (string.IsNullOrWhiteSpace(locator))
        {
            return null;
        }

        // Only https counts. An http address is neither this nor a fully qualified path, so it
        // gives null.
        if (Uri.TryCreate(locator, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            return new DmsLocation(DmsTargetIds.Microsoft365, locator);
        }

        return Path.IsPathFullyQualified(locator) ? new DmsLocation(DmsTargetIds.Demo, locator) : null;
    }

    /// <summary>
    /// text[0] is in range because Parse only calls this with a prefix of two or more characters.
    /// </summary>
    private static bool IsTargetId(string text) =>
        text[0] is >= 'a' and <= 'z' && text.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}

/// <summary>The identifiers Create's own DMS connectors go by, and the shapes that give them away.</summary>
public static class DmsTargetIds
{
    /// <summary>
    /// These ids are the prefix of every Qualified string, so renaming one stops text written with
    /// the old id from naming it.
    /// </summary>
    public const string Microsoft365 = "microsoft365";
    public const string Demo = "demo";
    public const string Imanage = "imanage";
    public const string NetDocuments = "netdocuments";
    public const string Folder = "folder";

    /// <summary>The target id for the system a name is for, if Create's own connectors cover it
    /// — for a version, which is told apart by the name it was saved under and not by the place it is kept.</summary>
    public static string? ForSystem(string system) =>
        system is Microsoft365 or Imanage or NetDocuments or Folder ? system : null;

    /// <summary>A label for a place, naming the system when the label does not already mention it.</summary>
    public static string WithSystem(string label, string system)
    {
        (string? name, string[] words) = system switch
        {
            Microsoft365 => ("Microsoft 365", new[] { "Microsoft 365", "SharePoint", "OneDrive" }),
            Imanage => ("iManage", new[] { "iManage" }),
            NetDocuments => ("NetDocuments", new[] { "NetDocuments" }),
            Folder => ("Network folder", new[] { Folder, "share" }),
            _ => (null, Array.Empty<string>()),
        };

        // This is a case-insensitive substring test. ("Matters", imanage) gives "Matters
        // (iManage)", "iManage matters" stays as it is, and an unknown system returns the label
        // unchanged.
        return name is not null && !words.Any(words => label.Contains(words, StringComparison.OrdinalIgnoreCase))
            ? $"{label} ({name})"
            : label;
    }
}
