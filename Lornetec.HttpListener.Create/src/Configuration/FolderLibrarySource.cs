using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// A library on disk.  Children are listed live, which is how edits appear the moment they are dropped
/// in; the version is the file's last write time and length, so a template is not read when the
/// library is refreshed.
/// </summary>
public sealed class FolderLibrarySource(string root) : ILibrarySource
{
  /// <summary>
  /// The root is made absolute once, so Description and every top-level id is a full path.
  /// </summary>
  private readonly string _root = Path.GetFullPath(root);

  public string Description => _root;

  public Task<IReadOnlyList<LibraryItem>> ChildrenAsync(string? folderId, CancellationToken cancellationToken)
  {
    // A null id means the root. Child ids are full paths, so a folder item's id can be passed
    // straight back in here.
    var folder = folderId ?? _root;

    // This is checked first so that a missing folder gets the explained message instead of a bare
    // directory exception.
    if (!Directory.Exists(folder))
      throw Unreadable(folder);

    try
    {
      var folders = new DirectoryInfo(folder);

      // The version is write ticks and length, so a 2048-byte file reads as "<ticks>-2048". It
      // changes when either one changes, and no content is read.
      IReadOnlyList<LibraryItem> items =
      [
        .. Directory.EnumerateDirectories(folder).Select(path => new LibraryItem(path, Path.GetFileName(path), IsFolder: true)),
        .. folders.EnumerateFiles().Select(file => new LibraryItem(
          file.FullName,
          file.Name,
          IsFolder: false,
          Stamp: $"{file.LastWriteTimeUtc.Ticks}-{file.Length}"))
      ];

      return Task.FromResult(items);
    }
    catch (UnauthorizedAccessException denied)
    {
      throw Unreadable(folder, denied);
    }
  }

  private static SyncProblemException Unreadable(string folder, UnauthorizedAccessException? denied = null)
  {
    // Three things a share can be, and three different things to say about it: permissions are about who,
    // not this computer; a share whose computer cannot be reached is a network matter; and the folder
    // genuinely not being there any more means it has moved.
    if (denied is not null)
      return new SyncProblemException(
        $"Create does not have access to the template library folder {folder}. Ask your IT team to give you " +
        "read access to it.", denied);

    var computer = Path.GetPathRoot(folder);

    // For a UNC path the root is the server and share. If even that is missing, the machine or
    // share is unreachable, not the folder moved.
    if (folder.StartsWith(@"\\", StringComparison.Ordinal)
        && computer is { Length: > 0 }
        && !Directory.Exists(computer))
    {
      return new SyncProblemException(
        $"Create could not reach the template library at {folder}. Check that this computer is on your " +
        "firm's network; Create tries again every 30 minutes.");
    }

    return new SyncProblemException(
      $"The template library folder {folder} is not there any more. If it has moved, choose its new place on " +
      "the Libraries page.");
  }

  /// <summary>
  /// The id is the full path. The caller owns the returned stream and must dispose it.
  /// </summary>
  public Task<Stream> OpenAsync(LibraryItem file, CancellationToken cancellationToken) =>
    Task.FromResult<Stream>(File.OpenRead(file.Id));
}
