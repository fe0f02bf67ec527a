/*
 * Exposes the matter list held in a SharePoint list as a create connector by wrapping a shared
 * matter-source host. The constructor wires the host with a list connector bound to one SharePoint
 * service, settings lookups and file locations for the matters output and optional state. Identity
 * members and syncing all forward to that host.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Lornetec.Dms.SharePoint;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace WellaNor.App;

/// <summary>Syncs the matter list from a SharePoint list.</summary>
internal sealed class MatterListSync : ICreateConnector
{
    readonly MatterSourceHost host;

    public MatterListSync(
        ISharePointService sharePoint, string mattersPath,
        ICreateSettings settings, GraphThrottle? throttle = null,
        string? statePath = null, TimeProvider? clock = null)
    {
        // The lambdas read settings when the host calls them, not at construction. A source
        // matches only when both Id and System are "sharepoint-list", otherwise null. A missing
        // Firm gives an empty connection array.
        host = new MatterSourceHost(
            new SharePointListConnector(_ => sharePoint, throttle),
            () => MatterSourceList.Of(settings).FirstOrDefault(s =>
                s.Id == "sharepoint-list" && s.System == "sharepoint-list"),
            () => settings.Firm?.Connections ?? Array.Empty<FirmConnection>(),
            new MatterSourceFiles("matters", "matter list", mattersPath,
                statePath, true),
            clock, null);
    }

    public string Id => host.Id;
    public string Label => host.Label;
    public bool NeedsMicrosoft365 => true;
    public string Integration => "sharepoint-list";

    public Task<ConnectorResult> SyncAsync(ConnectorContext context, CancellationToken cancellationToken)
        => host.SyncAsync(context, cancellationToken);
}
