using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>A template library as a connector: one instance per library, holding that library's sync object and
/// templates folder. Fetching the latest from the firm shelf is <see cref="SyncAsync"/>, which reloads the templates
/// when anything changed.</summary>
/// <param name="sync">The firm-library sync object that tells whether a sync needs Microsoft 365 (<see
/// cref="FirmLibrarySync.NeedsMicrosoft365"/>) and does the sync, this library's store.</param>
/// <param name="templates">The loaded templates (the library's copy on this computer) that a sync reloads.</param>
/// <param name="id">The connector's id; <see cref="IdOf(string)"/> spells the others'.</param>
/// <param name="label">The connector's label.</param>
/// <param name="synced">What to do after a sync has run.</param>
public sealed class TemplateLibraryConnector(
    FirmLibrarySync sync,
    ITemplateLibrary templates,
    string id = "library",
    string label = "template library",
    Action? synced = null) : ICreateConnector
{
    /// <summary>The id of the <see cref="TemplateCatalogue.Primary"/> library's connector; the others are
    /// <see cref="IdOf(string)"/>.</summary>
    public const string Primary = "library";

    /// <summary>The connector id a library's key spells.</summary>
    public static string IdOf(string key) => "library:" + key;

    /// <inheritdoc />
    public string Id => id;

    /// <inheritdoc />
    public string Label => label;

    /// <inheritdoc />
    public bool NeedsMicrosoft365 => sync.NeedsMicrosoft365;

    /// <inheritdoc />
    public async Task<ConnectorResult> SyncAsync(ConnectorContext context, CancellationToken cancellationToken)
    {
        // A null result means no sync ran. The templates are not reloaded and synced is not
        // called.
        var result = await sync.SyncAsync(cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            return ConnectorResult.NotSynced();
        }
        // Reloads only when installed versions, withdrawals or pointer changes show the copy
        // changed; otherwise the loaded templates stay.
        if (result.VersionsInstalled > 0 || result.Withdrawn > 0 || result.PointersChanged > 0)
        {
            templates.Refresh();
        }
        // Runs after every completed sync, even one that changed nothing, and after any reload, so
        // the callback sees the reloaded templates.
        synced?.Invoke();
        return new ConnectorResult(Synced: true);
    }
}
