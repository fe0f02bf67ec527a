/*
 * Resolves slash-separated paths against an ILibrarySource by walking down from the root one
 * folder at a time, matching names case-insensitively, and remembers each folder's children under
 * the path walked so far. ListAsync does the walk. FileAsync lists the parent folder and picks a
 * non-folder child of that name, and ReadAsync then opens and buffers that file. Nothing is ever
 * removed from the remembered listings, so one tree keeps seeing the folders as they were first
 * listed.
 */
using System.Collections.Concurrent;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// A library's folders and files, walked by path.
/// </summary>
public sealed class LibraryTree : IDisposable
{
    private ILibrarySource _source;
    private IDisposable? _session;

    /// <summary>The children already listed, by path.</summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<LibraryItem>?> _listed = new(StringComparer.OrdinalIgnoreCase);

    public LibraryTree(ILibrarySource source, IDisposable? session = null)
    {
        _source = source;
        _session = session;
    }

    public string Description => _source.Description;

    /// <summary>The folders and files under <paramref name="path"/>, or null when there is no such folder.</summary>
    public async Task<IReadOnlyList<LibraryItem>?> ListAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // A path with no non-empty segments, such as "/", yields no parts, so the root's own
        // children are returned. "_proposals/clause-x" yields two parts.
        string[] parts = Parts(path);
        string? folderId = null;
        string walked = "";

        IReadOnlyList<LibraryItem>? children = await ChildrenAsync(walked, folderId, cancellationToken).ConfigureAwait(false);
        foreach (string part in parts)
        {
            // Only folders match a segment. A null listing or no match ends the walk with null, so
            // a file named like the segment does not count.
            LibraryItem? next = children?.FirstOrDefault(child => child.IsFolder && Same(child.Name, part));
            if (next is null)
            {
                return null;
            }

            // The cache key grows one segment at a time, e.g. "_proposals" then
            // "_proposals/clause-x", spelled as in the requested path rather than as the item's
            // name.
            walked = walked.Length == 0 ? part : walked + "/" + part;
            folderId = next.Id;
            children = await ChildrenAsync(walked, folderId, cancellationToken).ConfigureAwait(false);
        }

        return children;
    }

    /// <summary>A file's bytes, or null when the path doesn't name one.</summary>
    public async Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        LibraryItem? file = await FileAsync(path, cancellationToken).ConfigureAwait(false);
        return file is null ? null : await ReadAsync(file, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LibraryItem?> FileAsync(string path, CancellationToken cancellationToken)
    {
        string[] parts = Parts(path);
        if (parts.Length == 0)
            return null;

        // For "about.txt" the range is empty, so the parent is the root.
        string parent = string.Join('/', parts[..^1]);
        IReadOnlyList<LibraryItem>? children = await ListAsync(parent, cancellationToken).ConfigureAwait(false);
        return children?.FirstOrDefault(child => !child.IsFolder && Same(child.Name, parts[^1]));
    }

    /// <summary>
    /// Goes straight to the source every time; file contents are not remembered.
    /// </summary>
    public async Task<byte[]?> ReadAsync(LibraryItem file, CancellationToken cancellationToken)
    {
        await using Stream? content = await _source.OpenAsync(file, cancellationToken).ConfigureAwait(false);
        using MemoryStream buffered = await Services.SizeLimits.BufferAsync(
            content,
            256L * 1024 * 1024,
            $"The library's {file.Name}",
            cancellationToken).ConfigureAwait(false);

        return buffered.ToArray();
    }

    /// <summary>
    /// The children of one folder, asked of the source once per path and then remembered for as
    /// long as this tree lives.
    /// </summary>
    private async Task<IReadOnlyList<LibraryItem>?> ChildrenAsync(
        string path,
        string? folderId,
        CancellationToken cancellationToken)
    {
        // A null listing is remembered too, so a folder missing once stays missing for this tree.
        // Two concurrent first calls for one path may both ask the source, and the later one's
        // result is kept.
        if (_listed.TryGetValue(path, out IReadOnlyList<LibraryItem>? found))
            return found;

        IReadOnlyList<LibraryItem>? children = await _source.ChildrenAsync(folderId, cancellationToken).ConfigureAwait(false);
        _listed[path] = children;
        return children;
    }

    private static string[] Parts(string path)
        => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    private static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only disposes the session handed to the constructor, not the source.
    /// </summary>
    public void Dispose() => _session?.Dispose();
}
