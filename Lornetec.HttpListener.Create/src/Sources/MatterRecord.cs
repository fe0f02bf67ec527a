using System.Text.Json.Serialization;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// One matter as a source reports it.
/// </summary>
public sealed class MatterRecord
{
    /// the matter's identity: keyed by its source's system id (its Key) when it has one,
    /// else derived from its number (MatterIds).
    public required string Id { get; init; }

    /// the matter's id in its source's own system, null while the matter is known by its
    /// number alone; it settles the matter's identity before the number does (MatterMerge).
    public string? Key { get; init; }

    /// the matter's other identities, so an older id still names it.
    [JsonIgnore]
    public IReadOnlyList<string> FormerIds { get; init; } = [];

    /// <summary>
    /// written as "formerIds" only when there are any; a missing or null value reads back as an
    /// empty list.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("formerIds")]
    private IReadOnlyList<string>? FormerIdsWritten
    {
        get => FormerIds.Count > 0 ? FormerIds : null;
        init => FormerIds = value ?? [];
    }

    /// the number a lawyer finds the matter by
    public required string Number { get; init; }

    /// true when the workspace named the matter after its number; null otherwise
    public bool? NamedByWorkspace { get; init; }

    /// the firm's own fields, serialized only while there are any
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> Custom { get; init; } = NoCustom;

    [JsonInclude]
    [JsonPropertyName("custom")]
    private IReadOnlyDictionary<string, string>? CustomWritten
    {
        // written only when non-empty; a value read in is copied into an ordinal dictionary.
        get => Custom.Count > 0 ? Custom : null;
        init => Custom = value is null ? NoCustom : new Dictionary<string, string>(value, StringComparer.Ordinal);
    }

    private static readonly IReadOnlyDictionary<string, string> NoCustom =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public required string Description { get; init; }

    public required string ClientName { get; init; }
    public string ClientNumber { get; init; } = string.Empty;

    public string PracticeArea { get; init; } = string.Empty;

    public string Reference { get; init; } = string.Empty;

    /// which source wrote this record
    public string SourceId { get; init; } = "sharepoint";

    /// the connection the matter belongs to; null leaves it to the source's own
    public string? Connection { get; init; }

    /// its folder, wherever it lives; a folder without a locator or a target is none
    [JsonIgnore]
    public DmsLocation? Folder
    {
        get => _folder;
        // a folder with a blank locator or target is stored as none.
        init => _folder = string.IsNullOrWhiteSpace(value?.Locator) || string.IsNullOrWhiteSpace(value.TargetId)
            ? null : value;
    }

    /// its folder's locator when the folder is in Microsoft 365; setting it makes the folder
    /// one there unless a folder is already set
    public string? SharePointFolderUrl
    {
        // a Microsoft 365 folder goes out through this property and any other through "folder", so
        // JSON holds at most one of them.
        get => _folder is { TargetId: "microsoft365" } folder ? folder.Locator : null;
        init
        {
            // only fills an empty folder, while "folder" overwrites, so a valid "folder" wins
            // whichever is set first.
            if (!string.IsNullOrWhiteSpace(value) && _folder is null)
                _folder = new DmsLocation("microsoft365", value);
        }
    }

    [JsonInclude]
    [JsonPropertyName("folder")]
    private DmsLocation? FolderElsewhere
    {
        get => _folder is { TargetId: not "microsoft365" } folder
            ? _folder : null;
        init
        {
            if (!string.IsNullOrWhiteSpace(value?.Locator) && !string.IsNullOrWhiteSpace(value.TargetId))
                _folder = value;
        }
    }

    private readonly DmsLocation? _folder;

    /// the proceeding before a court or tribunal the matter is filed in, null when the
    /// source keeps none
    public ProceedingRecord? Proceeding { get; init; }

    /// the people a source keeps for the matter; empty when the source keeps none
    public IReadOnlyList<ContactRecord> Contacts { get; init; } = [];

    /// the people on each side of the matter's proceeding; empty where the source keeps none
    public IReadOnlyList<PartyRecord> Parties { get; init; } = [];
}
