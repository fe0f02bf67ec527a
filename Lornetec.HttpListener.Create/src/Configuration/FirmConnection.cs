namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One system the installation works with, as the synced firm settings name it.
/// </summary>
public sealed record FirmConnection
{
    /// <summary>
    /// The `library` value that stands for every library.
    /// </summary>
    public const string EveryLibrary = "*";

    /// <summary>
    /// Restart words pair connections by this Id ignoring case, while record equality compares it
    /// exactly.
    /// </summary>
    public required string Id { get; init; }

    public required string System { get; init; }

    public string? Label { get; init; }

    public string? TenantId { get; init; }

    public string? Cloud { get; init; }

    public string? ClientId { get; init; }

    public string? Server { get; init; }

    public string? Library { get; init; }

    /// <summary>
    /// This is compared by content when deciding whether Microsoft 365 connections changed, because
    /// the record's own equality compares only the reference.
    /// </summary>
    public IReadOnlyList<string>? Libraries { get; init; }

    public string? Folder { get; init; }

    public string? DocumentClass { get; init; }

    public IReadOnlyDictionary<string, string>? Profile { get; init; }

    public string? Cabinet { get; init; }

    public string? Region { get; init; }

    public string? Path { get; init; }

    /// <summary>
    /// Whether an id may be used: lowercase letters, digits and dashes, starting with a
    /// letter or digit, at most 40 characters long.
    /// </summary>
    public static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 40
        && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
        && char.IsAsciiLetterOrDigit(id[0]);
}
