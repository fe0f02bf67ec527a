using DocumentFormat.OpenXml.Packaging;

namespace Lornetec.Docx.Format;

/// <summary>
/// A Word file opened for editing from its bytes. The caller's bytes are copied, so they never change.
/// </summary>
public sealed class DocxDocument : IDisposable
{
    private readonly MemoryStream _stream;
    private readonly bool _autoSave;

    private DocxDocument(byte[] docx, bool autoSave)
    {
        _stream = new MemoryStream();
        _stream.Write(docx);
        _autoSave = autoSave;
        Package = WordprocessingDocument.Open(_stream, true, new OpenSettings { AutoSave = autoSave });
    }

    /// <summary>The open package. With autoSave its changed parts are written back when it closes.</summary>
    internal WordprocessingDocument Package { get; private set; }

    public static DocxDocument Open(byte[] docx, bool autoSave) => new(docx, autoSave);

    /// <summary>The document's bytes now, with every change made to its parts so far.</summary>
    public byte[] GetDocumentByteArray()
    {
        // The package writes its zip only when it closes, so it is closed, read, and opened again.
        Package.Save();
        Package.Dispose();
        var bytes = _stream.ToArray();
        Package = WordprocessingDocument.Open(_stream, true, new OpenSettings { AutoSave = _autoSave });
        return bytes;
    }

    public void Dispose()
    {
        Package.Dispose();
        _stream.Dispose();
    }
}
