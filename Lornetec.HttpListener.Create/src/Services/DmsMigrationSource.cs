namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Where a migration's Word files come from when they are not on this computer: a setting that
/// starts with "https://" is a document store, and a setting of "imanage:" means choose inside
/// the iManage workspace. The walk reads the chosen folder through <see cref="IImanageWork"/>
/// and hands back every file it read, with notes on what it left out.
/// </summary>
public static class DmsMigrationSource
{
    /// <summary>
    /// The setting that lets the organiser choose a folder inside the firm's iManage workspace.
    /// </summary>
    public const string ImanageChooses = "imanage:";

    /// <summary>
    /// How many folder levels inside the one the organiser chose get walked; deeper folders are
    /// left out with a note.
    /// </summary>
    public const int MaxDepth = 6;

    public static bool IsSystem(string location) =>
        location.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        location.Trim().Equals(ImanageChooses, StringComparison.OrdinalIgnoreCase);

    public static async Task<MigrationFiles> FromImanageAsync(
        IImanageWork work, string folderId, CancellationToken cancellationToken)
    {
        var walk = new Walk();
        // The chosen folder is depth 0, and its files get an empty folder path.
        await walk.FolderAsync(work, folderId, path: string.Empty, depth: 0, cancellationToken).ConfigureAwait(false);
        return walk.Done();
    }

    /// <summary>
    /// One Walk spans the whole recursion, so the 1000-file cap and the counts cover every folder
    /// together.
    /// </summary>
    private sealed class Walk
    {
        private readonly List<(string Name, byte[] Bytes, string Folder)> _files = [];
        private readonly List<string> _notes = [];
        private int _others;
        private int _tooLarge;
        private bool _full;

        public async Task FolderAsync(
            IImanageWork work, string folderId, string path, int depth, CancellationToken cancellationToken)
        {
            var documents = await work.DocumentsAsync(folderId, cancellationToken).ConfigureAwait(false);
            foreach (var document in documents)
            {
                // Once the cap is hit, every level returns without reading more documents or
                // subfolders.
                if (_full)
                {
                    return;
                }

                if (!MigrationWorkspace.Reads(document.Name))
                {
                    _others++;
                    continue;
                }

                // The cap note is written only when a 1001st readable file turns up. Exactly 1000
                // files leave no note.
                if (_files.Count >= 1000)
                {
                    _notes.Add("the folder has more than 1000 Word files; the " +
                               "first 1000 were added: add its folders one at a time for the rest");
                    _full = true;
                    return;
                }

                var bytes = await work.ReadAsync(document.Id, cancellationToken).ConfigureAwait(false);
                // The size is only known after the whole file has been read.
                if (bytes.LongLength > 64L * 1024 * 1024)
                {
                    _tooLarge++;
                    continue;
                }

                _files.Add((FolderDmsTarget.Safe(document.Name), bytes, path));
            }

            // Subfolders are listed before the depth check, so the depth note appears only when
            // deeper folders really exist. Folders six levels down are read, but what lies below
            // them is not.
            var subfolders = await work.SubfoldersAsync(folderId, cancellationToken).ConfigureAwait(false);
            if (depth >= MaxDepth)
            {
                if (subfolders.Count > 0)
                {
                    _notes.Add($"folders more than {MaxDepth} deep under the one chosen were left out: " +
                               "choose a deeper folder for those");
                }

                return;
            }

            foreach (var subfolder in subfolders)
            {
                if (_full)
                {
                    return;
                }

                // The folder path is relative to the chosen folder, for example "Leases/2024".
                var below = path.Length == 0 ? subfolder.Name : path + "/" + subfolder.Name;
                await FolderAsync(work, subfolder.Id, below, depth + 1, cancellationToken).ConfigureAwait(false);
            }
        }

        public MigrationFiles Done()
        {
            if (_others > 0)
            {
                _notes.Add($"{_others} other {(_others == 1 ? "file was" : "files were")} left out: " +
                           "Create reads Word, Rich Text, PDF, HotDocs and docassemble files");
            }

            if (_tooLarge > 0)
            {
                _notes.Add($"{_tooLarge} {(_tooLarge == 1 ? "file is" : "files are")} larger than " +
                           "64 MB and left out");
            }

            // Distinct is needed because the depth note can be added once for each folder at the
            // limit.
            return new MigrationFiles(_files, [.. _notes.Distinct()]);
        }
    }
}
