namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// A connector plugin - one external system (time recording, an approval) Create exchanges
/// matters with.
/// </summary>
public interface ICreateConnector
{
    /// <summary>The command name the connector is selected by - unique on the installation.</summary>
    string Id { get; }

    /// <summary>The name shown where an administrator authors a connector command's parts.</summary>
    string Label { get; }

    /// <summary>Whether the installation must have Microsoft 365 set up for this connector.</summary>
    bool NeedsMicrosoft365 { get; }

    /// <summary>The integration the connector's reads come back for. Null where nothing comes back.</summary>
    string? Integration => null;

    /// <summary>Runs the connector's work and returns its result.</summary>
    /// <param name="context">The command's arguments, the installation hosting it, and the external systems it answers to.</param>
    /// <param name="cancellationToken">Wired to the instance's cancel switch.</param>
    Task<ConnectorResult> SyncAsync(ConnectorContext context, CancellationToken cancellationToken);
}
