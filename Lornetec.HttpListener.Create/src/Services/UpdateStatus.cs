namespace Lornetec.HttpListener.Create.Services;

/// <summary>Where an update check has got to, as the updates page shows it.</summary>
public sealed record UpdateStatus(
    UpdateStage Stage,
    string? AvailableVersion = null,
    int? Progress = null,
    string? Problem = null,
    DateTimeOffset? CheckedAt = null,
    string? Notes = null,
    string? PerUserCopy = null);
