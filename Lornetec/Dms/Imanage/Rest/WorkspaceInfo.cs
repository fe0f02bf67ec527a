namespace Lornetec.Dms.Imanage.Rest;

/// <summary>A workspace (a matter's container) as iManage lists it.</summary>
public sealed record WorkspaceInfo(
    string Id, string Name, string? Description, string? Custom1, string? Custom2,
    string? Custom1Description, string? Custom2Description,
    IReadOnlyDictionary<string, object>? Custom, DateTimeOffset? EditDate);
