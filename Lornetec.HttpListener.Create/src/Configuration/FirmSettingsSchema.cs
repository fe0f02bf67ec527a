namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The systems a Create can read a firm's documents from.</summary>
public static class FirmSystems
{
    /// <summary>SharePoint and OneDrive, through the person who is working.</summary>
    public const string Microsoft365 = "microsoft365";

    /// <summary>iManage Work.</summary>
    public const string Imanage = "imanage";

    /// <summary>NetDocuments.</summary>
    public const string NetDocuments = "netdocuments";

    /// <summary>A network folder.</summary>
    public const string Folder = "folder";

    /// <summary>The system's name as people at the firm call it.</summary>
    public static string Name(string system)
    {
        // A system not listed here is shown as its own id, so an unknown value reads as given
        // rather than failing.
        return system switch
        {
            Microsoft365 => "Microsoft 365",
            Imanage => "iManage Work",
            NetDocuments => "NetDocuments",
            Folder => "a network folder",
            _ => system,
        };
    }

    /// <summary>The systems, in the order to suggest them.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Microsoft365, Imanage, NetDocuments, Folder,
    ];
}

/// <summary>The NetDocuments regions there are.</summary>
public static class NetDocumentsRegions
{
    /// <summary>The regions.</summary>
    public static readonly IReadOnlyList<string> All = ["au", "ca", "de", "eu", "us"];
}

/// <summary>What a firm is asked for, and what its partners agreed to.</summary>
public sealed record FirmSettingsDocument
{
    /// <summary>A document that says nothing: what a firm that has not published reads as.</summary>
    public static FirmSettingsDocument Empty { get; } = new();

    public int Version { get; init; }

    /// <summary>The firm's name on every partner's drafting server.</summary>
    public string? FirmId { get; init; }

    /// <summary>The telemetry agents report under.</summary>
    public string? TelemetrySecret { get; init; }

    /// <summary>Who published this.</summary>
    public string? PublishedBy { get; init; }

    /// <summary>When they published it.</summary>
    public DateTimeOffset? PublishedAt { get; init; }

    /// <summary>Why they published it, in their words.</summary>
    public string? Note { get; init; }

    /// <summary>The systems the firm uses.</summary>
    public IReadOnlyList<FirmConnection> Connections { get; init; } = Array.Empty<FirmConnection>();

    /// <summary>The drafting libraries the firm shares.</summary>
    public IReadOnlyList<FirmLibrary> Libraries { get; init; } = Array.Empty<FirmLibrary>();

    /// <summary>The settings the firm has asked for, by path.</summary>
    public IReadOnlyDictionary<string, string> Settings { get; init; } = new Dictionary<string, string>();

    /// <summary>What a document carries with it, and what it is called here.</summary>
    public IReadOnlyList<MatterField> MatterFields { get; init; } = Array.Empty<MatterField>();

    /// <summary>What makes a partner a partner, seller a seller, and how the firm's words say so.</summary>
    public IReadOnlyList<PartyRole> PartyRoles { get; init; } = Array.Empty<PartyRole>();

    /// <summary>The folders that are matters, on any of the firm's systems.</summary>
    public IReadOnlyList<FirmMatterSource> MatterSources { get; init; } = Array.Empty<FirmMatterSource>();

    /// <summary>The one thing, among those, that says two of them are the same matter.</summary>
    public string? SameMatterBy { get; init; }

    /// <summary>The playbooks the firm follows.</summary>
    public IReadOnlyList<Playbook> Playbooks { get; init; } = Array.Empty<Playbook>();

    /// <summary>"on".</summary>
    public string? Proposals { get; init; }

    /// <summary>Whether to take changes as proposals.</summary>
    public bool ProposalsOn => Proposals == "on";

    /// <summary>What the firm's aids are made of.</summary>
    public DraftingAids? DraftingAids { get; init; }

    public string? AttachTemplate { get; init; }
}

/// <summary>What a document carries with it.</summary>
public sealed record MatterField
{
    /// <summary>How templates look it up, as person.name.</summary>
    public required string Name { get; init; }

    /// <summary>What people call it.</summary>
    public string? Label { get; init; }
}

/// <summary>What makes a partner a partner.</summary>
public sealed record PartyRole
{
    /// <summary>How a template says it, as party.partner; and what people call it.</summary>
    public required string Role { get; init; }

    /// <summary>Other words people at the firm have for it: "purchaser".</summary>
    public IReadOnlyList<string> Also { get; init; } = Array.Empty<string>();

    /// <summary>Whether a document's own word means the same role as any of the others.</summary>
    /// <param name="partyRole">The document's word: "vendor".</param>
    /// <param name="role">The role it should mean: "seller".</param>
    /// <param name="roles">The firm's vocabulary.</param>
    public static bool Matches(string partyRole, string role, IReadOnlyList<PartyRole> roles)
    {
        // Surrounding spaces are ignored on both words and on every listed role, and so is case.
        string word = partyRole.Trim();

        // A word that is the role itself matches even with an empty vocabulary. Otherwise it must
        // be in Also of an entry whose Role is that role: with seller listing "vendor", " Vendor"
        // matches "seller".
        return string.Equals(word, role.Trim(), StringComparison.OrdinalIgnoreCase)
            || roles.Any(each => string.Equals(each.Role.Trim(), role.Trim(), StringComparison.OrdinalIgnoreCase)

                && each.Also.Any(also => string.Equals(also.Trim(), word, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>A word that means two roles, where the firm's vocabulary is written down.</summary>
    /// <param name="roles">The firm's vocabulary.</param>
    public static IEnumerable<string> Problems(IReadOnlyList<PartyRole> roles)
    {
        // Maps each Also word to the first role that listed it, ignoring case, so "Buyer" and
        // "buyer" count as one word.
        Dictionary<string, string> meaning = new(StringComparer.OrdinalIgnoreCase);

        foreach (PartyRole role in roles)
        {
            // A role without a word is reported once, and its Also words are never recorded, so
            // none of them can clash with later roles.
            if (string.IsNullOrWhiteSpace(role.Role))
            {
                yield return "A party role needs the word templates use for it.";
                continue;
            }

            // Blank entries are dropped after trimming. The check covers Also words only.
            foreach (string word in role.Also.Select(also => also.Trim()).Where(also => also.Length > 0))
            {
                // The first role to list a word keeps it. A later role listing it is reported and
                // never takes it over, so a third role listing it again is reported against that
                // first role too.
                if (meaning.TryGetValue(word, out string? held) && !string.Equals(held, role.Role.Trim(),

                    StringComparison.OrdinalIgnoreCase))
                {
                    yield return $"'{word}' is listed for both {held} and {role.Role.Trim()}.";
                }
                else
                {
                    // A role listing the same word twice lands here and writes the same value
                    // again.
                    meaning[word] = role.Role.Trim();
                }
            }
        }
    }
}
