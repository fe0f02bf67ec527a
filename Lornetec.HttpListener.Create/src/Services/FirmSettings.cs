using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What the page shows of the firm settings document: the document itself, its typed version
/// entries, and the three permission facts the page needs for which controls to draw at all.
/// </summary>
public sealed record FirmSettingsListing
{
    /// <summary>The published document, or an empty one when the firm has not published yet or the stored one could not be read.</summary>
    public FirmSettingsDocument Current { get; init; } = FirmSettingsDocument.Empty;

    /// <summary>Every version the firm has published.</summary>
    public IReadOnlyList<FirmSettingsHistoryEntry> History { get; init; } = [];

    /// <summary>Whether this sign-in's account may change who formats.</summary>
    public bool CanChangeRouting { get; init; }

    /// <summary>Whether this sign-in's account may change what a new template starts with.</summary>
    public bool CanChangeDefaults { get; init; }

    /// <summary>Whether the sign-in can choose who to look up at all.</summary>
    public bool CanChooseSeats { get; init; }

    /// <summary>Whether the owner's sign-in itself failed (expired or revoked token), which the page says before anything else since the figures around it may be empty for that reason alone.</summary>
    public bool SignedOut { get; init; }

    /// <summary>Why the library could not be opened at all, when that happened.</summary>
    public string? Refusal { get; init; }
}

/// <summary>One published version, what the page lists and what the history query serves.</summary>
public sealed record FirmSettingsHistoryEntry(
    int Version,
    string? PublishedBy,
    DateTimeOffset? PublishedAt,
    string? Note);

/// <summary>
/// What signing in to a library as the firm's account produced, for the one page that chooses
/// the firm's defaults: the account, a problem if it could not be worked out, the libraries the
/// licences grant with the preferred one first, which one was answered for, and the customer's
/// display name.
/// </summary>
public sealed record FirmSignIn
{
    /// <summary>Who the signed-in account is, for the page to say outright.</summary>
    public string? SignedInAs { get; init; }

    /// <summary>Why the account could not be worked out, for the status line.</summary>
    public string? Problem { get; init; }

    /// <summary>The libraries the licences grant, the firm's preferred one first, when more than one.</summary>
    public List<string>? Libraries { get; init; }

    /// <summary>The library the firm prefers, for the page to mark.</summary>
    public string? PreferredLibrary { get; init; }

    /// <summary>The library answered for, one of the above, or null when none is granted.</summary>
    public string? Library { get; init; }

    /// <summary>The customer's display name, for the page to say whose defaults a lawyer is about to read.</summary>
    public string? Customer { get; init; }

    /// <summary>The library the customer's firm settings blob sits in, when another granted one holds it; shown beside the lookup line only when it is somewhere other than the one under work.</summary>
    public string? Found { get; init; }
}
