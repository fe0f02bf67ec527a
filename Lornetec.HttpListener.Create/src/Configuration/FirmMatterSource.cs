using System.Text.Json.Serialization;
using Lornetec.Settings;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One firm-run matter system: the live system of record behind a list or workspaces.
/// </summary>
[SettingsSection("firm-settings", nameof(FirmSettingsDocument.MatterSources), List = true, Presentation = SettingsPresentation.Nested)]
public sealed record FirmMatterSource
{
    /// <summary>
    /// Its value must pass IsValidId.
    /// </summary>
    [SettingsIdentity]
    [SettingsRequired]
    [SettingsPresentation(Label = "source")]
    public required string Id { get; init; }

    /// <summary>
    /// Stored as "connection_system". Its values come from MatterSourceSystems.
    /// </summary>
    [SettingsRequired]
    [JsonPropertyName("connection_system")]
    [SettingsPresentation(Label = "system of record")]
    [SettingsOptions(MatterSourceSystems.SharePointList, MatterSourceSystems.ImanageWorkspaces)]
    public required string System { get; init; }

    /// <summary>
    /// Null means the system's own connection.
    /// </summary>
    [JsonPropertyName("preferred_connection")]
    [SettingsPresentation(Label = "preferred connection", DefaultText = "the system's own")]
    public string? Connection { get; init; }

    /// <summary>The SharePoint site collection URL the matter list sits under.</summary>
    [SettingsPresentation(Label = "site", DefaultText = "the file library's")]
    public string? Site { get; init; }

    /// <summary>The matter list's name.</summary>
    [SettingsPresentation(Label = "list")]
    public string? List { get; init; }

    /// <summary>The list's match key.</summary>
    [JsonPropertyName("match_key")]
    [SettingsPresentation(Label = "match key")]
    [SettingsOptions("number", "ClientMatterID")]
    public string? Key { get; init; }

    /// <summary>Available binding variable to list column name. Empty means: bind nothing.</summary>
    [SettingsPresentation(Hidden = true)]
    public IReadOnlyDictionary<string, string> Map { get; init; } = new Dictionary<string, string>();

    /// <summary>The list rows that qualify; omit or empty for no filter.</summary>
    [SettingsPresentation(Hidden = true)]
    public IReadOnlyDictionary<string, string>? Filter { get; init; }

    /// <summary>
    /// Allowed ids are 1 to 60 characters of lowercase ASCII letters, digits and "-", not starting
    /// with "-". "firm-1" passes, while "-firm" and "Firm" fail.
    /// </summary>
    public static bool IsValidId(string? id)
        => !string.IsNullOrEmpty(id)
           && id.Length <= 60
           && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
           && char.IsAsciiLetterOrDigit(id[0]);
}
