using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// A document system Create files into. Only the id, the label, ownership of a locator, filing
/// and reading are required; everything else answers "not supported" until a system overrides it.
/// </summary>
public interface IDmsTarget
{
    /// <summary>The system's id.</summary>
    string Id { get; }

    /// <summary>The system's name as the user sees it.</summary>
    string Label { get; }

    /// <summary>Whether a locator belongs to this system.</summary>
    bool Owns(string locator);

    /// <summary>Files the document into the folder for the matter.</summary>
    Task<FiledDocument> FileAsync(MatterRecord matter, DmsLocation folder, string fileName, byte[] docx,
        CancellationToken cancellationToken);

    /// <summary>Reads the bytes at a locator.</summary>
    Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken);

    /// <summary>The connection the system is bound to, or null where it is not bound to one.</summary>
    string? Connection => null;

    /// <summary>Files a filing - its matter, folder, file name and bytes.</summary>
    Task<FiledDocument> FileAsync(DmsFiling filing, CancellationToken cancellationToken) =>
        FileAsync(filing.Matter, filing.Folder, filing.FileName, filing.Docx, cancellationToken);

    /// <summary>A locator's existence - null where the system cannot say.</summary>
    bool? Exists(string locator) => null;

    /// <summary>Reads the bytes at a locator filed through a connection.</summary>
    Task<byte[]> ReadAsync(string locator, string? connection, CancellationToken cancellationToken) =>
        ReadAsync(locator, cancellationToken);

    /// <summary>A locator's existence through a connection - null where the system cannot say.</summary>
    bool? Exists(string locator, string? connection) => Exists(locator);

    /// <summary>A locator's existence, asked over the network where that is how the system answers.</summary>
    Task<bool?> ExistsAsync(string locator, CancellationToken cancellationToken) =>
        Task.FromResult(Exists(locator));

    /// <summary>A locator's existence through a connection, asked over the network where that is how the system answers.</summary>
    Task<bool?> ExistsAsync(string locator, string? connection, CancellationToken cancellationToken) =>
        ExistsAsync(locator, cancellationToken);

    /// <summary>A locator's desktop-Word address, or null where the system offers none.</summary>
    string? DesktopWordAddress(string locator) => null;

    /// <summary>A locator's desktop-Word address through a connection, or null where the system offers none.</summary>
    string? DesktopWordAddress(string locator, string? connection) => DesktopWordAddress(locator);

    /// <summary>Whether an address is this locator's own open file.</summary>
    bool IsOpenCopyOf(string locator, string? address) => false;

    /// <summary>Whether an address is this locator's own open file, through a connection.</summary>
    bool IsOpenCopyOf(string locator, string? connection, string? address) => IsOpenCopyOf(locator, address);

    /// <summary>Whether the system keeps its versions in the document's own file.</summary>
    bool VersionsInPlace => false;

    /// <summary>Whether the locator's system keeps its version in the document's own file.</summary>
    bool SavesInPlace(string locator, string? connection) => VersionsInPlace;

    /// <summary>Whether the system files a document that carries no matter.</summary>
    bool FilesWithoutMatter => false;

    /// <summary>The profile a filing's location was read from; empty where the system has none.</summary>
    Task<IReadOnlyList<ProfileShown>> ProfileShownAsync(DmsFiling filing, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProfileShown>>([]);

    /// <summary>Whether the system lets a command choose its own folder.</summary>
    bool ChoosesFolders => false;

    /// <summary>Lets the user pick the folder for a matter.</summary>
    Task<ChosenFolder> ChooseFolderAsync(MatterRecord? matter, CancellationToken cancellationToken) =>
        throw new DmsTargetException(Label + " has no folder picker, so documents file to the matter's folder.",
            false, "notSupported");

    /// <summary>Whether the system can pick a document to start from.</summary>
    bool ChoosesDocuments => false;

    /// <summary>The DocId the system stamped on a file's open copy, or null where none is on it.</summary>
    Task<OpenDocId?> DocIdOfAsync(string address, CancellationToken cancellationToken) =>
        Task.FromResult<OpenDocId?>(null);

    /// <summary>Lets the user choose an existing document.</summary>
    Task<ChosenDocument> ChooseDocumentAsync(MatterRecord? matter, CancellationToken cancellationToken) =>
        throw new DmsTargetException(Label + " has no file picker, so start from a document Create filed.",
            false, "notSupported");

    /// <summary>Removes the document at a locator.</summary>
    Task DeleteAsync(string locator, CancellationToken cancellationToken) =>
        throw new DmsTargetException("Lornetec Create cannot remove documents from " + Label + ".",
            false, "notSupported");

    /// <summary>Removes the document at a locator filed through a connection.</summary>
    Task DeleteAsync(string locator, string? connection, CancellationToken cancellationToken) =>
        DeleteAsync(locator, cancellationToken);

    /// <summary>Whether the system can list a matter's folders.</summary>
    bool ListsFolders => false;

    /// <summary>The target for a connection - the system itself.</summary>
    IDmsTarget For(string? connection) => this;

    /// <summary>Lists a matter's folders.</summary>
    Task<FolderListing> ListFoldersAsync(MatterRecord? matter, string? under, CancellationToken cancellationToken) =>
        throw new DmsTargetException(Label + " cannot list a matter's folders.", false, "notSupported");
}
