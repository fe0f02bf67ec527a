/*
 * Immutable records carry search filters, workspaces, folders, library access results, document
 * classes, profiles and documents, and a parameterless exception with a fixed message reports a
 * missing sign-in.
 */
namespace Lornetec.HttpListener.Create.Services;


public sealed record ImanageWorkspaceSearch(string? Custom1 = null, string? Custom2 = null, string? Name = null)
{
    /// <summary>
    /// Shared instance with all three filters left null.
    /// </summary>
    public static readonly ImanageWorkspaceSearch All = new();
}

public sealed record ImanageWorkspace(
    string Id, string Name, string? Custom1 = null, string? Custom2 = null,
    string? Custom1Description = null, string? Custom2Description = null,
    IReadOnlyDictionary<string, object>? Custom = null, DateTimeOffset? EditDate = null);

public sealed record ImanageFolder(string Id, string Name);

public sealed record ImanageAccess(
    IReadOnlyList<string> Libraries,
    string? Problem, string? Note = null,
    IReadOnlyList<string>? Unseen = null, IReadOnlyList<string>? Seen = null);

/// <summary>
/// Subclasses nest the same record, so a class tree can be any depth; it is null when not given.
/// </summary>
public sealed record ImanageClass(
    string Id, string Description, bool SubclassRequired,
    IReadOnlyList<string> RequiredFields, IReadOnlyList<ImanageClass>? Subclasses = null);

public sealed record ImanageProfile(string? Client, string? Matter);

public sealed record ImanageDocument(string Id, string Name);


/// <summary>
/// The primary constructor takes no arguments, so every instance carries the same message.
/// </summary>
public sealed class ImanageSignedOutException() : Exception("Not signed in to iManage Work.");
