using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>Whether a starter template's version has been reviewed: its status, who signed it off, when, and for what scope.</summary>
public sealed record SeedSignOff
{
    public const string SignedOffStatus = "signedOff";

    public string Status { get; init; } = "unreviewed";

    public string? By { get; init; }

    /// <summary>When, as written; no date format is enforced.</summary>
    public string? At { get; init; }

    public string? Scope { get; init; }

    [JsonIgnore]
    public bool SignedOff => Status == SignedOffStatus;
}
