namespace Lornetec.HttpListener.Create.Configuration;

public static class MatterSourceSystems
{
    public const string SharePointList = "sharepoint-list";
    public const string ImanageWorkspaces = "imanage-workspaces";

    /// <summary>
    /// These repeat the two constants' values, so keep them in step.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new ReadOnlyArray<string>(new[] { "sharepoint-list", "imanage-workspaces" });
}
