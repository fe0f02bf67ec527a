using System.Threading;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// Creates a template library on one kind of storage.
/// </summary>
public interface ITemplateLibraryBackendFactory
{
    /// <summary>A short, stable name that appears in diagnostics.</summary>
    string Id { get; }

    /// <summary>A human name for the settings screen.</summary>
    string Label { get; }

    /// <summary>Opens the backend that keeps its templates at the given location.</summary>
    ITemplateLibraryBackend Create(string location);

    /// <summary>
    /// Opens the backend at the given location and place. The default forwards to
    /// <see cref="Create(string)"/>.
    /// </summary>
    ITemplateLibraryBackend Create(string location, LibraryPlace place) => Create(location);
}

/// <summary>
/// A template library on one kind of storage, from which content sessions are opened.
/// </summary>
public interface ITemplateLibraryBackend
{
    /// <summary>Where the sessions read from, for diagnostics.</summary>
    string Description { get; }

    /// <summary>
    /// Opens a session. Dispose it when the call is finished.
    /// </summary>
    Task<ITemplateLibrarySession> OpenAsync(bool forWriting, CancellationToken cancellationToken);

    /// <summary>
    /// Whether this backend needs an admin to sign in to Microsoft 365 before anything under it opens.
    /// </summary>
    bool NeedsMicrosoft365 => false;
}
