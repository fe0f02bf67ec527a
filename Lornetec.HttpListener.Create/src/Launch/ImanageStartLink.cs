using System;
using System.Collections.Specialized;
using System.Web;

namespace Lornetec.HttpListener.Create.Launch;

/// <summary>The container context iManage hands Create through its start link.</summary>
/// <param name="Id">The folder or workspace the link names.</param>
/// <param name="Type">"folder" or "workspace".</param>
/// <param name="Name">The container's display name.</param>
/// <param name="WorkspaceId">The workspace that holds the folder, or the workspace itself.</param>
/// <param name="WorkspaceName">That workspace's display name.</param>
/// <param name="Custom1">A custom property passed on the link.</param>
/// <param name="Custom2">A custom property passed on the link.</param>
/// <param name="Problem">Why iManage could not supply the container, when it could not.</param>
public sealed record ImanageStartLink(
  string Id,
  string Type,
  string Name,
  string WorkspaceId,
  string WorkspaceName,
  string Custom1,
  string Custom2,
  string Problem)
{
  /// <summary>The scheme of the iManage start link.</summary>
  public const string Scheme = "wellanor://new";

  /// <summary>The value passed when there is no iManage connection.</summary>
  public const string NoConnection = "noConnection";

  /// <summary>Whether the container is a folder.</summary>
  public bool IsFolder => string.Equals(this.Type, "folder", StringComparison.OrdinalIgnoreCase);

  /// <summary>Reads a launch value, or returns null when it holds no start link.</summary>
  /// <param name="launch">Anything that may contain the link: the bare start link, or a normalised item · id line.</param>
  public static ImanageStartLink? Read(string? launch)
  {
    // The match ignores case and may start anywhere, so the link can follow an item label in the
    // launch value. A null launch gives -1 and so null.
    int start =
      launch?.IndexOf(Scheme, StringComparison.OrdinalIgnoreCase) ?? -1;
    if (start < 0)
      return null;

    // A closing quote and the rest of the command line may follow the link:
    // only the link itself is kept.
    string link = launch![start..].Split([' ', '"'])[0];
    int query = link.IndexOf('?');

    // With no '?' the link carries no parameters, and every property comes out null.
    NameValueCollection parameters = query < 0
      ? new NameValueCollection()
      : HttpUtility.ParseQueryString(link[(query + 1)..]);

    string? Param(string name)
    {
      // Empty or whitespace-only values count as absent, so the ?? fallbacks below take over for
      // them.
      string? value = parameters[name]?.Trim();
      return string.IsNullOrEmpty(value) ? null : value;
    }

    string? type = Param("type");
    string? id = Param("id");

    bool isWorkspace =
      string.Equals(type, "workspace", StringComparison.OrdinalIgnoreCase);

    // A workspace link names itself. When "workspace" and "workspaceName" are not passed, they
    // fall back to the link's own id and name. For a folder they stay null. Example:
    // "?type=workspace&id=7&name=Acme" gives WorkspaceId "7" and WorkspaceName "Acme".
    return new ImanageStartLink(
      id,
      type,
      Param("name"),
      Param("workspace") ?? (isWorkspace ? id : null),
      Param("workspaceName") ?? (isWorkspace ? Param("name") : null),
      Param("custom1"),
      Param("custom2"),
      Param("problem"));
  }
}
