namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// What a connection's document lookups are allowed to return.
/// </summary>
public static class FirmProfiles
{
    /// <summary>
    /// The prefix of the attributes that belong to a matter's workspace.
    /// </summary>
    public const string WorkspacePrefix = "workspace.";

    /// <summary>
    /// The value that stands for the signed-in iManage user in a profile.
    /// </summary>
    public const string SignedInUser = "imanage.user";

    /// <summary>
    /// The usual profile of an iManage connection: `custom1` and `custom2` matched against
    /// the workspace's own fields, and `author` against the signed-in iManage user.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ImanageUsual =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["custom1"] = "workspace.custom1",
            ["custom2"] = "workspace.custom2",
            ["author"] = "imanage.user",
        };

    /// <summary>
    /// The profile the connection is using: its own named map if it writes one, or, for an
    /// iManage connection with a document class, a map that requires that class exactly and
    /// matches `custom1` and `custom2` against the workspace's fields. A connection that
    /// names neither has none.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Of(FirmConnection connection)
    {
        // A written profile wins even when it is empty or the connection also names a document
        // class.
        if (connection.Profile is { } profile)
        {
            return profile;
        }
        // For example, document class DOC gives class "=DOC", where the leading = asks for that
        // value exactly. Unlike ImanageUsual, this map does not constrain author.
        return connection.System == "imanage"
            && !string.IsNullOrWhiteSpace(connection.DocumentClass)
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["class"] = "=" + connection.DocumentClass,
                    ["custom1"] = "workspace.custom1",
                    ["custom2"] = "workspace.custom2",
                }
                : null;
    }

    /// <summary>
    /// The connection with the profile it is using written out. An iManage connection also
    /// takes its document class from the profile's exact `class` value, and has none if
    /// the profile names no such value.
    /// </summary>
    public static FirmConnection Explicit(FirmConnection connection)
    {
        // With no profile to write out, the connection comes back as it is.
        if (Of(connection) is not { } map)
        {
            return connection;
        }
        if (connection.System != "imanage")
        {
            return connection with { Profile = map };
        }
        // Only an "=" value yields a class: "=DOC" gives DOC. A bare "=", a blank after it, or a
        // value without "=" leaves DocumentClass null.
        var match = map.TryGetValue("class", out var value) && value.StartsWith(
            "=", StringComparison.Ordinal)
            ? value["=".Length..]
            : null;
        return connection with { Profile = map, DocumentClass = string.IsNullOrWhiteSpace(match) ? null : match };
    }

    /// <summary>
    /// Whether two maps constrain the same keys to the same values; two missing maps are
    /// the same, a missing map and a written one are not.
    /// </summary>
    public static bool Same(
        IReadOnlyDictionary<string, string>? a,
        IReadOnlyDictionary<string, string>? b
    ) => a is null && b is null
        || (a is not null && b is not null && a.Count == b.Count
            && a.All(pair => b.TryGetValue(pair.Key, out var other) && other == pair.Value));
}
