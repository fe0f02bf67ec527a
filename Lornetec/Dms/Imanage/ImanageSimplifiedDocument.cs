namespace Lornetec.Dms.Imanage;

/// <summary>A filed document's profile as iManage reports it: id "LIB!number.version" and its custom fields.</summary>
public sealed record ImanageSimplifiedDocument(string Id, string? Custom1 = null, string? Custom2 = null);
