using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Check unit result of `firm-settings`: what FAILED (problems) and what was noted
/// (warnings), plus the routing changes. Immutable wire shape; a new instance has nothing
/// failed, nothing warned, and ChangesDefaults false.
/// </summary>
public sealed record FirmSettingsCheck
{
    /// <summary>Reasons the check failed; empty means it passes.</summary>
    [JsonPropertyName("problems")]
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>Notes that never FAIL the check.</summary>
    [JsonPropertyName("warnings")]
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>What the build writes into the firm runtime files if a rebuild happened.</summary>
    [JsonPropertyName("routing_changes")]
    public IReadOnlyList<string> RoutingChanges { get; init; } = Array.Empty<string>();

    /// <summary>True when a rebuild was needed, so firm answers may differ on next generation.</summary>
    [JsonPropertyName("changes_defaults")]
    public bool ChangesDefaults { get; init; }
}
