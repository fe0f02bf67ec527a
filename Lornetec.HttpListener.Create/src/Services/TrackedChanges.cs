using Lornetec.Docx.Format;
using Lornetec.Docx.Processor;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Accepts every tracked change in a document. A document without tracked changes comes back exactly as it went in.</summary>
public static class TrackedChanges
{
    public static byte[] Accepted(byte[] docx, out bool had)
    {
        using var document = DocxDocument.Open(docx, autoSave: true);

        had = TrackedRevisionHelper.HasTrackedRevisions(document);

        if (!had)
        {
            // This is the caller's own array rather than a re-saved copy, so not a byte of the
            // file changes.
            return docx;
        }

        InPlaceRevisionAcceptor.AcceptRevisionsInPlace(document, autoSave: false);

        return document.GetDocumentByteArray();
    }
}
