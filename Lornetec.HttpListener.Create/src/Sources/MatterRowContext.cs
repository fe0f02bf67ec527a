using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>Where a matter-row source's rows come from: the source, the kind of store behind it, its connection, and how a row's cell names a folder there.</summary>
public sealed record MatterRowContext(string SourceId, string Provenance, string Connection, IReadOnlyList<FirmConnection> Connections, Func<string, DmsLocation?> Folder)
{
    /// <summary>The context of a source: iManage workspaces name their folders by workspace, anything else by a Microsoft 365 address.</summary>
    public static MatterRowContext For(FirmMatterSource source, IReadOnlyList<FirmConnection> connections) =>
        source.System == "imanage-workspaces"
            ? new MatterRowContext(source.Id, "imanage", source.Connection, connections, ImanageDmsTarget.WorkspaceFolder)
            : new MatterRowContext(source.Id, "sharepoint", source.Connection, connections, Microsoft365Folder);

    /// <summary>A cell holding an http or https address names a Microsoft 365 folder; anything else names none.</summary>
    public static DmsLocation? Microsoft365Folder(string cell) =>
        Uri.TryCreate(cell, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? new DmsLocation("microsoft365", cell)
            : null;
}
