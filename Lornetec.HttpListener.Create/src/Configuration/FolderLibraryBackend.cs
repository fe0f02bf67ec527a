/*
 * Adapts a folder to the template library backend contract. Each session pairs a
 * FolderLibrarySource for listing and reading with a FolderLibraryPublisher for refusals, writes,
 * creates and deletes, both over the same folder. The nested Factory turns a location text into a
 * backend, and each OpenAsync call builds a fresh session.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The original folder or file share library.  Root-relative ids over a <see cref="FolderLibrarySource"/>
/// to read and a <see cref="FolderLibraryPublisher"/> to write.
/// </summary>
public sealed class FolderLibraryBackend(string folder) : ITemplateLibraryBackend
{
  public string Description { get; } = folder;

  /// <summary>
  /// The forWrite flag is not consulted, so read and write sessions are alike, and the task is
  /// already complete when returned.
  /// </summary>
  public Task<ITemplateLibrarySession> OpenAsync(bool forWrite, CancellationToken cancellationToken) =>
    Task.FromResult<ITemplateLibrarySession>(new Session(folder));

  private sealed class Session : ITemplateLibrarySession
  {
    private readonly FolderLibrarySource _read;
    private readonly FolderLibraryPublisher _write;

    public Session(string folder)
    {
      _read = new FolderLibrarySource(folder);
      _write = new FolderLibraryPublisher(folder);
    }

    /// <summary>
    /// Comes from the source, which keeps the full path, so it can differ from the backend's
    /// Description when the folder was given relative.
    /// </summary>
    public string Description => _read.Description;

    public Task<IReadOnlyList<LibraryItem>> ChildrenAsync(string? folderId, CancellationToken cancellationToken) =>
      _read.ChildrenAsync(folderId, cancellationToken);

    public Task<Stream> OpenAsync(LibraryItem file, CancellationToken cancellationToken) =>
      _read.OpenAsync(file, cancellationToken);

    public Task<string?> RefusalAsync(CancellationToken cancellationToken) => _write.RefusalAsync(cancellationToken);

    public Task<string?> RefusalAsync(string? folder, CancellationToken cancellationToken) =>
      _write.RefusalAsync(folder, cancellationToken);

    public Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken) =>
      _write.WriteAsync(path, content, cancellationToken);

    public Task<bool> CreateAsync(string path, byte[] content, CancellationToken cancellationToken) =>
      _write.CreateAsync(path, content, cancellationToken);

    public Task DeleteAsync(string path, CancellationToken cancellationToken) => _write.DeleteAsync(path, cancellationToken);

    /// <summary>
    /// Holds no handles of its own, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
  }

  public sealed class Factory : ITemplateLibraryBackendFactory
  {
    public string Id => "folder";

    public string Label => "Folder or share";

    public ITemplateLibraryBackend? Create(string location)
    {
      var folder = LibraryLocation.FolderOf(location);

      // A location that FolderOf cannot resolve to a folder yields null rather than a backend.
      return folder is null ? null : new FolderLibraryBackend(folder);
    }
  }
}
