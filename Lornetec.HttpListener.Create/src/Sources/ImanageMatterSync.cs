using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>One iManage library's matter source, bound at load to its connection's stub and library.
/// <see cref="MatterSourceHost"/> keeps the source's files and reconciles its matters. Routed by
/// <see cref="Source"/>.</summary>
public sealed class ImanageMatterSync : ICreateConnector
{
    /// <summary>
    /// Each id the workspace connector asks about resolves to this instance's work and library only
    /// when it equals this connection. Any other id gets null. The host gets no firm connections,
    /// and its file names and title come from the connection and label.
    /// </summary>
    public ImanageMatterSync(IImanageWork work, string library, string connection, string label, string mattersPath)
    {
        // This is set before the host is built, so the lambdas handed to the host read the
        // assigned value whenever they run.
        this.connection = connection;
        host = new MatterSourceHost(
            new ImanageWorkspaceConnector(id => id == this.connection ? (work, library) : null),
            () => MigratedSource(this.connection),
            Array.Empty<FirmConnection>,
            new MatterSourceFiles($"imanage-matters-{this.connection}", $"{label} workspaces", mattersPath, Path.ChangeExtension(mattersPath, ".delta.json"), false),
            summaryFrom: label);
    }

    private readonly MatterSourceHost host;
    private readonly string connection;

    public string Id => host.Id;

    public string Label => host.Label;

    /// <summary>iManage needs nothing of Microsoft's.</summary>
    public bool NeedsMicrosoft365 => false;

    /// <summary>The one integration this connector serves.</summary>
    public string Integration => "imanage";

    /// <summary>The iManage matters this connector reconciles.</summary>
    public string Source => MatterSourceList.ImanageId(connection);

    public Task<ConnectorResult> SyncAsync(ConnectorContext context, CancellationToken cancellationToken) =>
        host.SyncAsync(context, cancellationToken);

    /// <summary>Map a workspace's row to a matter under this connector's source, or null if the source's
    /// filter rejects it.</summary>
    public MatterRecord? ToMatter(ImanageWorkspace workspace)
    {
        // The source is rebuilt and its map parsed on every call, so nothing is cached between
        // workspaces. MigratedSource takes the first source built from this single connection.
        var source = MigratedSource(connection);
        var map = MatterFieldMap.Parse(source.Map);
        var row = ImanageWorkspaceConnector.Row(workspace);
        // A workspace that the map's filter rejects yields null rather than a partial matter.
        if (!ImanageWorkspaceConnector.IsMatter(row, map)) return null;
        var context = new MatterRowContext(source.Id, "imanage", connection, [], ImanageDmsTarget.Workspace);
        return map.ToMatter(row, context);
    }

    /// <summary>The one stub this connector reconciles, as a source.</summary>
    private static FirmMatterSource MigratedSource(string connection) =>
        MatterSourceList.Migrated(null, null, [new FirmConnection { Id = connection, System = "imanage" }])[0];
}
