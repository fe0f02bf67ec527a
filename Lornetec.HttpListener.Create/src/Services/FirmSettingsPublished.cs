using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Published result of `firm-settings`: the check, plus the gate fields. `Done` exactly
/// when the Settings passed the check and were PUBLISHED; Version is then the published
/// version index. `NeedsConfirmation` set with `Done` false means a real publish must be
/// confirmed; `Check` carries the defaults/warnings for that prompt. Immutable wire shape.
/// A new instance is the empty not-done shape ({done:false, version:null, needs_confirmation:false}).
/// </summary>
public sealed record FirmSettingsPublished
{
    /// <summary>True iff the Settings passed the check and were published.</summary>
    [JsonPropertyName("done")]
    public bool Done { get; init; }

    /// <summary>The published version index; null when not published.</summary>
    [JsonPropertyName("version")]
    public int? Version { get; init; }

    /// <summary>Mapping defaults were applied to a copy only; confirm to publish.</summary>
    [JsonPropertyName("needs_confirmation")]
    public bool NeedsConfirmation { get; init; }

    /// <summary>The check unit's result.</summary>
    [JsonPropertyName("check")]
    public FirmSettingsCheck Check { get; init; } = new FirmSettingsCheck();
}
