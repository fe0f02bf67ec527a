using System.Net.Http;
using System.Net;
using System.Text.Json;
using Microsoft.Graph;
using Microsoft.Graph.Models.ODataErrors;

namespace WellaNor.App;

/// <summary>The other half of GraphLibraryTree: refreshing it, and keeping it between runs.</summary>
internal sealed partial class GraphLibraryTree
{
    private bool _loaded;

    /// <summary>
    ///     Brings the tree up to date with the library from `folder` down. True when the tree can
    ///     answer listings; false when Graph's change listing failed, and the caller lists folders
    ///     from Graph instead. A change link Graph no longer honours starts a full listing again.
    /// </summary>
    public async Task<bool> RefreshAsync(GraphServiceClient graph, GraphLibraryFolder folder, GraphThrottle throttle,
        CancellationToken cancellationToken)
    {
        if (!_loaded)
        {
            _loaded = true;
            LoadState(folder.ItemId);
        }

        // Another root, or a listing broken off last time, starts from nothing.
        if (_root != folder.ItemId || _mustRebuild) Reset(folder.ItemId);

        try
        {
            await PullChangesAsync(graph, folder, throttle, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (ODataError expired) when (_deltaLink is not null &&
                                          (expired.ResponseStatusCode == (int)HttpStatusCode.Gone ||
                                           expired.Error?.Code is "resyncRequired"))
        {
            Log.Info("The library's change link has expired; listing it whole again");
            Reset(folder.ItemId);
            return await TryWholeAsync(graph, folder, throttle, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failed) when (failed is ODataError or HttpRequestException or InvalidOperationException)
        {
            Log.Warn($"The library's changes could not be read; its folders are listed one by one: {failed.Message}");
            _mustRebuild = true;
            return false;
        }
    }

    private async Task<bool> TryWholeAsync(GraphServiceClient graph, GraphLibraryFolder folder, GraphThrottle throttle,
        CancellationToken cancellationToken)
    {
        try
        {
            await PullChangesAsync(graph, folder, throttle, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception failed) when (failed is ODataError or HttpRequestException or InvalidOperationException)
        {
            Log.Warn($"The library could not be listed whole: {failed.Message}");
            _mustRebuild = true;
            return false;
        }
    }

    /// <summary>
    ///     Writes what is known of the library and the link to ask next time, beside the library's
    ///     other state; written to a temporary file first so a crash never leaves half a file.
    /// </summary>
    private void SaveState()
    {
        if (_root is null) return;
        List<SavedNode> items;
        lock (_nodes)
        {
            items = _nodes.Select(node => new SavedNode(node.Key, node.Value.Name, node.Value.Parent,
                node.Value.IsFolder, node.Value.Stamp)).ToList();
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statePath))!);
            var temporary = _statePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new State(_thisLocation, _root, _deltaLink, items)));
            File.Move(temporary, _statePath, overwrite: true);
        }
        catch (Exception failed) when (failed is IOException or UnauthorizedAccessException)
        {
            // Without the file the next run lists the library whole; nothing else is lost.
            Log.Warn($"The library's state could not be saved to {_statePath}: {failed.Message}");
        }
    }

    /// <summary>Takes up last run's tree when it was of this library and this folder.</summary>
    private void LoadState(string rootId)
    {
        State? state;
        try
        {
            if (!File.Exists(_statePath)) return;
            state = JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath));
        }
        catch (Exception failed) when (failed is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"The library's saved state could not be read, so it is listed whole: {failed.Message}");
            return;
        }

        if (state is null || state.Location != _thisLocation || state.FolderId != rootId) return;

        Reset(rootId);
        lock (_nodes)
        {
            foreach (var item in state.Items ?? [])
                _nodes[item.Id] = new Node(item.Name, item.Parent, item.IsFolder, item.Stamp);
        }
        _deltaLink = state.DeltaLink;
    }
}
