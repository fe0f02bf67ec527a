using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>Where the copy behind one library's <see cref="LibraryWorkspace"/> is read from: its folders and its
/// files, one level at a time, read-only.</summary>
public interface ILibrarySource
{
    /// <summary>What a wearer sees of it when the listing fails: the name of where it lives.</summary>
    string Description { get; }

    /// <summary>One folder's entries, folders and files alike, unordered (a caller sorts); the folder is given by its
    /// id.</summary>
    Task<IReadOnlyList<LibraryItem>> ChildrenAsync(string folderId, CancellationToken cancellationToken);

    /// <summary>One file's bytes as a stream.</summary>
    Task<Stream> OpenAsync(LibraryItem file, CancellationToken cancellationToken);
}
