namespace Lornetec.HttpListener.Create.Configuration;

public static class MatterSourceSystems
{
    public const string SharePointList = "sharepoint-list";
    public const string ImanageWorkspaces = "imanage-workspaces";

    /// <summary>
    /// The two constants, in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [SharePointList, ImanageWorkspaces];
}
