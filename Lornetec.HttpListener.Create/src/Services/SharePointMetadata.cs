using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Drops the SharePoint content type and document properties a library added to a document.
/// </summary>
public static class SharePointMetadata
{
    /// <summary>The namespaces a SharePoint element names its source as, whatever prefix it writes.</summary>
    private static readonly string[] Namespaces =
    [
        "http://schemas.microsoft.com/office/2006/metadata/contentType",
        "http://schemas.microsoft.com/sharepoint/v3/contenttype/forms",
        "http://schemas.microsoft.com/office/2006/metadata/properties",
    ];

    /// <summary>
    /// Drops the custom XML parts that name the SharePoint namespaces, and the content type property.
    ///
    /// Only parts naming those namespaces go, so office's own parts and anyone else's stay.
    /// </summary>
    /// <param name="document">An open document to change in place.</param>
    public static void RemoveParts(WordprocessingDocument document)
    {
        if (document.MainDocumentPart is { } mainDocumentPart)
        {
            // The parts are copied to a list first, because deleting from the live collection
            // while walking it would change it mid-loop.
            foreach (CustomXmlPart insight in mainDocumentPart.CustomXmlParts.ToList())
            {
                if (IsSharePoints(insight))
                    mainDocumentPart.DeletePart(insight);
            }
        }

        var properties = document.CustomFilePropertiesPart?.Properties;
        // Only properties named exactly "ContentTypeId" (ordinal) go. A document without a custom
        // properties part gives an empty list, so nothing is removed.
        var propertiesToRemove = properties?.Elements<CustomDocumentProperty>()
            .Where(property => property.Name?.Value == "ContentTypeId")
            .ToList() ?? [];

        foreach (CustomDocumentProperty property in propertiesToRemove)
            property.Remove();
    }

    /// <summary>
    /// Removes the entries under the package's trash folder from a .docx.
    /// </summary>
    public static byte[] WithoutTrash(byte[] docx)
    {
        using MemoryStream stream = new();
        // The bytes are copied into a growable stream because Update mode needs a stream it can
        // seek, read and write. The caller's array is left as it was.
        stream.Write(docx);
        
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, leaveOpen: true))
        {
            var trash = zip.Entries
                .Where(entry => entry.FullName.StartsWith("[trash]/", StringComparison.Ordinal))
                .ToList();
            foreach (ZipArchiveEntry entry in trash)
                entry.Delete();
        }

        // This is read only after the archive is disposed, since Update mode writes the changed
        // archive out on dispose.
        return stream.ToArray();
    }

    private static bool IsSharePoints(CustomXmlPart part)
    {
        try
        {
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            var root = XDocument.Load(stream).Root;
            // The match is by namespace URI, so any prefix the part uses still counts.
            return root is not null && Namespaces.Contains(root.Name.NamespaceName);
        }
        catch (XmlException)
        {
            return false; // not XML at all: someone else's file to leave
        }
    }
}
