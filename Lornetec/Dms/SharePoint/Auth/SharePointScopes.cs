namespace Lornetec.Dms.SharePoint.Auth;

/// <summary>The delegated Graph scopes SharePoint work asks for.</summary>
public static class SharePointScopes
{
    public static readonly string[] Default = ["Sites.ReadWrite.All", "Files.ReadWrite.All"];

    /// <summary>Enough to read sites and files.</summary>
    public static readonly string[] ReadOnly = ["Sites.Read.All", "Files.Read.All"];
}
