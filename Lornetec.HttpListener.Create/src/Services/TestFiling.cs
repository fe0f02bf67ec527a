using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>The round trip that proves a configuration files at all: a small test document is filed to a matter and removed again.</summary>
public static class TestFiling
{
    public const string FileName = "Lornetec Create test - delete me.docx";

    /// <summary>The matter the typed number refers to. Exact first, then - and only then - an exact match among search results, because searches are
    /// fuzzy and can return longer numbers that start with the typed one. More than one exact match among the results is no answer.</summary>
    public static MatterRecord? MatterOf(IMatterSource matters, string typed)
    {
        // Whitespace-only input trims to empty, so it never reaches a lookup.
        var number = typed.Trim();

        if (number.Length == 0)
        {
            return null;
        }

        var found = matters.Find(number);

        // Take(2) is enough to tell one exact match from several without reading every result.
        // Only a count of exactly one is an answer.
        return found ?? (matters.Search(number).Where(m => String.Equals(m.Number, number, StringComparison.OrdinalIgnoreCase)).Take(2).ToList() is { Count: 1 } once
            ? once[0]
            : null);
    }

    /// <summary>Files a small blank document to the requested matter and deletes it, so a configuration is shown to work. The result always says where
    /// the document went and whether it was removed.</summary>
    public static async Task<(bool Working, string Message, string? Folder)> RunAsync(
        IDmsTarget dms,
        MatterRecord? matter,
        CancellationToken cancellationToken)
    {
        FiledDocument filed;
        try
        {
            filed = await dms.FileAsync(new DmsFiling { Matter = matter, FileName = FileName, Docx = Blank() }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DmsTargetException ex)
        {
            var to = matter is null ? string.Empty : $" to {matter.Number}";
            // The still-open note is removed wherever it appears in the message, compared
            // ordinally.
            return (false, $"The test document was not filed{to}. {ex.Message.Replace(StillOpen, string.Empty, StringComparison.Ordinal)}", null);
        }

        // The notice is added only when the filing went to a fallback and that fallback supplied
        // one.
        var aside = filed.Fallback is null || filed.Notice is null ? string.Empty : $" {filed.Notice}";
        // This is worked out before the delete, so the folder is returned even when removal fails.
        var folder = FolderOf(filed.Locator);

        try
        {
            await dms.DeleteAsync(filed.Locator, filed.Connection, cancellationToken).ConfigureAwait(false);
        }
        catch (DmsTargetException ex)
        {
            // The one outcome that leaves something behind, so it says where the document has to be looked for.
            return (false, $"Filed a test document to {filed.Label}, but it was not removed: {ex.Message} Remove \"{FileName}\" there.{aside}", folder);
        }

        return (true, $"Filed a test document to {filed.Label}, then removed it.{aside}", folder);
    }

    /// <summary>The folder a locator points into: for a web address, the address of its parent; for a fully qualified path, the URI of its directory.
    /// Nothing otherwise.</summary>
    public static string? FolderOf(string locator)
    {
        var address = DmsLocation.Parse(locator)?.Locator ?? locator;

        // Only https addresses count as web addresses. Any other address must be a fully qualified
        // path.
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            return new Uri(uri, ".").AbsoluteUri.TrimEnd('/');
        }

        // Relative paths, and roots that have no directory name, give nothing.
        if (!Path.IsPathFullyQualified(address) || Path.GetDirectoryName(address) is not { } folder)
        {
            return null;
        }

        return new Uri(folder).AbsoluteUri;
    }

    /// <summary>Removed from a failed filing's message, since it means nothing for the test document.</summary>
    private const string StillOpen = " The document is still open in Word.";

    private static byte[] Blank()
    {
        using var stream = new MemoryStream();

        // A block rather than a declaration, so the package is closed and written to the stream
        // before its bytes are copied.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(
                new Text("Lornetec Create test filing. Safe to delete.")))));
        }

        return stream.ToArray();
    }
}
