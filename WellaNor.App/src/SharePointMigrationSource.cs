/*
 * Resolves a SharePoint address through Microsoft Graph to a folder or library root, then walks
 * that drive's tree to collect file contents and notes on what was left out. ReadAsync checks that
 * the address names a folder and has a drive id, then hands both ids to a FolderReader. The reader
 * reads each folder's files before its subfolders, recursing with a growing relative path. Its
 * file list, skip notes, counters and cap flag are shared across the whole recursion, and Result
 * turns the counters into summary lines once the walk has ended.
 */
using System.IO;
using Lornetec.Dms.SharePoint.Auth;
using Lornetec.Dms.SharePoint.Resolution;
using Lornetec.HttpListener.Create.Services;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace WellaNor.App;

/// <summary>Reads the Word files under a SharePoint folder for the one machine sweep.</summary>
internal static class SharePointMigrationSource
{
    /// <summary>
    /// Resolves <paramref name="address"/> — a sharing link or a copied folder address — through Microsoft
    /// Graph as the signed-in user, walks the folder's children (subfolders at most six levels deep), and
    /// downloads every file <see cref="Lornetec.HttpListener.Create.Services.MigrationWorkspace"/> reads,
    /// up to 64 MB each. A file Microsoft Graph returns no content for is noted among the skipped files;
    /// any other failure to list or download raises.
    /// </summary>
    public static async Task<MigrationFiles> ReadAsync(GraphServiceClient graph, string address, CancellationToken cancellationToken)
    {
        DriveItem folder;

        try
        {
            // The trimmed address becomes a sharing token, so both a sharing link and a copied
            // folder address go through the Shares endpoint; only the fields checked below are
            // selected.
            folder = await graph.Shares[GraphShareResolver.ToSharingToken(address.Trim())].DriveItem
                .GetAsync(request => request.QueryParameters.Select = ["id", "name", "folder", "root", "parentReference"], cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ODataError exception) when (exception.ResponseStatusCode is 403 or 404)
        {
            // A 403 and a 404 give the same message, so a forbidden folder and a missing one look
            // alike; other Graph errors propagate.
            throw new InvalidOperationException($"SharePoint has no folder at {address} that your account can read. Copy the folder's address from SharePoint, or ask its owner for access.");
        }

        // The drive id comes from the parent reference, and the root facet lets a whole library be
        // chosen; a missing id or drive id gets the same message as a file.
        if (folder is null || folder.Id is not { } folderId || folder.ParentReference?.DriveId is not { } driveId || (folder.Folder is null && folder.Root is null))
        {
            throw new InvalidOperationException($"{address} is a file, not a library or folder. Copy the address of the folder it is in.");
        }

        var reader = new FolderReader(graph, driveId);
        await reader.ReadAsync(folderId, string.Empty, depth: 0, cancellationToken).ConfigureAwait(false);

        return reader.Result();
    }

    /// <summary>Walks one drive's tree, downloading what it can read and counting what it cannot.</summary>
    private sealed class FolderReader(GraphServiceClient graph, string driveId)
    {
        private readonly GraphThrottle throttle = new(null);
        /// <summary>
        /// RelativePath is the slash-joined folder path under the chosen folder, and is empty for
        /// files directly in it.
        /// </summary>
        private readonly List<(string FileName, byte[] Bytes, string RelativePath)> files = [];
        private readonly List<string> skipped = [];
        private int unreadableByName;
        private int unreadableBySize;
        /// <summary>
        /// Set once the 1000-file cap is reached; every loop checks it so the recursion unwinds
        /// without reading more.
        /// </summary>
        private bool capped;

        /// <summary>Reads the folder at <paramref name="itemId"/>, recursing into subfolders up to six levels.</summary>
        public async Task ReadAsync(string itemId, string path, int depth, CancellationToken cancellationToken)
        {
            var children = new List<DriveItem>();

            // All pages of children are gathered before any download; the page callback returns
            // how many items it added, which GraphPages weighs against maxItems.
            await GraphPages.EachAsync<DriveItemCollectionResponse>(
                token => graph.Drives[driveId].Items[itemId].Children.GetAsync(request => request.QueryParameters.Select = ["id", "name", "size", "folder", "file"], token),
                (link, token) => graph.Drives[driveId].Items[itemId].Children.WithUrl(link).GetAsync(cancellationToken: token),
                page => page.OdataNextLink,
                page => { children.AddRange(page.Value ?? []); return page.Value?.Count ?? 0; },
                maxItems: 2000,
                what: "a SharePoint folder's files",
                throttle: throttle,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Files come before subfolders, so a folder's own files fill the cap before deeper
            // folders do.
            foreach (var child in children.Where(child => child.File is not null))
            {
                if (capped)
                {
                    return;
                }

                var name = child.Name ?? string.Empty;
                var childId = child.Id ?? string.Empty;

                // Entries with no name or id are counted together with unsupported file types.
                if (name.Length == 0 || childId.Length == 0 || !MigrationWorkspace.Reads(name))
                {
                    unreadableByName++;
                    continue;
                }

                // The check runs only when one more readable file turns up, so exactly 1000 files
                // add no note, while a 1001st sets the cap.
                if (files.Count >= 1000)
                {
                    skipped.Add($"the folder has more than {1000} Word files; the first {1000} were added: add its folders one at a time for the rest");
                    capped = true;
                    return;
                }

                // 67108864 bytes is 64 MB. A null Size compares as false, so a file of unknown
                // size is still downloaded and BufferAsync applies the same limit.
                if (child.Size > 67108864L)
                {
                    unreadableBySize++;
                    continue;
                }

                var stream = await graph.Drives[driveId].Items[childId].Content.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

                try
                {
                    if (stream is null)
                    {
                        skipped.Add($"{name} could not be read from SharePoint");
                    }
                    else
                    {
                        using var bytes = await SizeLimits.BufferAsync(stream, 67108864L, name, cancellationToken).ConfigureAwait(false);
                        files.Add((name, bytes.ToArray(), path));
                    }
                }
                finally
                {
                    // The stream is disposed even if buffering throws.
                    if (stream is not null)
                    {
                        await stream.DisposeAsync().ConfigureAwait(false);
                    }
                }
            }

            var subfolders = children.Where(child => child.Folder is not null && child.Id is not null).ToList();

            // The chosen folder is depth 0, so a folder at depth 6 has its files read but its
            // subfolders skipped. Each such folder adds the same note.
            if (depth >= 6 && subfolders.Count > 0)
            {
                skipped.Add($"folders more than {6} deep under the one chosen were left out: choose a deeper folder for those");
                return;
            }

            foreach (var subfolder in subfolders)
            {
                if (capped)
                {
                    return;
                }

                var subfolderId = subfolder.Id!;
                // For example, "" plus "Contracts" gives "Contracts", and the next level down
                // gives "Contracts/Signed".
                var subfolderPath = path.Length == 0 ? subfolder.Name ?? string.Empty : $"{path}/{subfolder.Name}";

                await ReadAsync(subfolderId, subfolderPath, depth + 1, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Everything read so far, the unreadable counted in one line.</summary>
        public MigrationFiles Result()
        {
            if (unreadableByName > 0)
            {
                // Each counter yields at most one line, and Distinct collapses the repeated depth
                // notes.
                skipped.Add($"{unreadableByName} other {(unreadableByName == 1 ? "file was" : "files were")} left out: Create reads Word, Rich Text, PDF, HotDocs and docassemble files");
            }

            if (unreadableBySize > 0)
            {
                skipped.Add($"{unreadableBySize} {(unreadableBySize == 1 ? "file is" : "files are")} larger than {64L} MB and left out");
            }

            return new MigrationFiles(files, [.. skipped.Distinct()]);
        }
    }
}
