using System.Threading;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Services;

// NetDocuments saving through the firm's own NetDocuments ND Office, when the
// computer has it (C-037). Work against the services the ND Office server already
// registered; HTTP to the NetDocuments cloud ourselves stays out of scope.
// No NetDocuments DLL is referenced, so the build works where ND Office isn't installed.
public interface INetDocumentsWork
{
    /// Writes a file to the currently chosen NetDocuments location at the given
    /// seed name.
    Task<NetDocumentsSaved> SaveAsync(string fileName, byte[] docx, string seed, CancellationToken cancellationToken);

    /// Where a saved document now lives (workspace and folder path), best-effort; null
    /// when that can't be said on this computer.
    Task<string> LocationOfAsync(string documentId, CancellationToken cancellationToken);

    /// Reads back a document's current text from NetDocuments by its id, best-effort:
    /// null when it can't be read on this computer or by this person.
    Task<byte[]> ReadAsync(string documentId, CancellationToken cancellationToken);
}
