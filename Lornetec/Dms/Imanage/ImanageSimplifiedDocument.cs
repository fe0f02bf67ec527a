namespace Lornetec.Dms.Imanage;

/// <summary>A filed document's profile as iManage reports it: id "LIB!number.version", name, type and where it sits.</summary>
public sealed record ImanageSimplifiedDocument(
    string Id, string Name, string? Type, string? DesktopPath, string? Version,
    string? Custom1 = null, string? Custom2 = null);
