namespace Lornetec.Dms.Imanage.Rest;

/// <summary>A folder or document inside a workspace or folder; Kind is "FOLDER" or "DOCUMENT".</summary>
public sealed record WorkspaceChildInfo(string Id, string Name, string Kind)
{
    public bool IsFolder => Kind == "FOLDER";
}
