using System.Xml;
using System.Xml.Linq;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>
    /// One template reachable from a HotDocs library index: the template file itself, what the
    /// library says it is called and describes, and the folders above it as the library orders
    /// them.
    /// </summary>
    public sealed record HotDocsLibraryItem(
        string File,
        string? Title,
        string? Description,
        IReadOnlyList<string> Folders,
        string? Component);

    /// <summary>
    /// The index a HotDocs library keeps of its own contents: an XML document naming every
    /// template, its descriptions and where it sits among the library's folders.
    ///
    /// Schema-free deliberately, and names matched by local name.
    /// </summary>
    public static class HotDocsLibrary
    {
        /// <summary>
        /// Compared case-insensitively against Path.GetExtension, which keeps the dot.
        /// </summary>
        static readonly string[] TemplateExtensions =
            [".docx", ".dotx", ".doc", ".dot", ".rtf", ".wpt", ".hft", ".hpt", ".ttx", ".pdf"];

        /// <summary>
        /// Each name list is in priority order; Said returns the first name that has a value.
        /// </summary>
        static readonly string[] FileNames =
            ["filename", "file", "path", "templatefile", "templatepath", "href", "location"];

        static readonly string[] TitleNames = ["title", "name", "caption"];

        static readonly string[] DescriptionNames = ["description", "desc", "comment", "summary"];

        static readonly string[] ComponentNames =
            ["componentfile", "component", "componentpath", "cmp", "cmpfile"];

        /// <summary>Empty when the document is not well-formed XML.</summary>
        public static IReadOnlyList<HotDocsLibraryItem> Read(Stream stream)
        {
            XDocument document;

            try
            {
                // 32L * 1024 * 1024 is 33,554,432 characters. Going past it, or meeting a DTD,
                // throws XmlException, which is caught below. Other exceptions reach the caller.
                using var reader = XmlReader.Create(stream, new XmlReaderSettings
                {
                    // No DTD, no external reference, and a ceiling on the document's size.
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 32L * 1024 * 1024
                });

                document = XDocument.Load(reader);
            }
            catch (XmlException)
            {
                return Array.Empty<HotDocsLibraryItem>();
            }

            var items = new List<HotDocsLibraryItem>();

            // The root itself is never an item or a folder; only the elements below it are.
            Walk(document.Root, new List<string>(), items);

            return items;
        }

        // Elements in document order: one naming a template file is an item, any other is
        // walked into, a folder among them adding its title to the folders below it.
        static void Walk(XElement? element, List<string> folders, List<HotDocsLibraryItem> items)
        {
            if (element is null)
            {
                return;
            }

            foreach (var child in element.Elements())
            {
                var file = File(child);

                if (file is not null)
                {
                    // The folders are copied, so later changes to the walked list do not reach
                    // items already added.
                    items.Add(new HotDocsLibraryItem(
                        file,
                        Said(child, TitleNames),
                        Said(child, DescriptionNames),
                        [.. folders],
                        Said(child, ComponentNames) is { } component
                            ? Path.GetFileName(component.Replace('\\', '/'))
                            : null));

                    // An item's own children are not walked.
                    continue;
                }

                // An element whose name mentions a folder is one, when it says its title.
                var title = child.Name.LocalName.Contains("folder", StringComparison.OrdinalIgnoreCase)
                    ? Said(child, TitleNames)
                    : null;

                // A folder gets a new list, so its title never reaches its siblings; a folder
                // without a title adds no level.
                Walk(child, title is not null ? [.. folders, title] : folders, items);
            }
        }

        // The file name an element gives, when its extension is a template's.
        static string? File(XElement element)
        {
            var file = Said(element, FileNames);

            // The extension is checked on the value as given: "Templates\Lease.DOCX" gives
            // "Lease.DOCX".
            return file is not null && TemplateExtensions.Contains(
                Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)
                    ? Path.GetFileName(file.Replace('\\', '/'))
                    : null;
        }

        // The same fact said as an attribute or as a text child depending on what wrote it;
        // the first non-empty one, in the order of the names, speaks for the whole.
        static string? Said(XElement element, string[] names)
        {
            foreach (var name in names)
            {
                // For one name, an attribute wins over a child element, and only a child with no
                // elements of its own counts. An attribute that is present but blank hides a child
                // of that name, and the next name is tried.
                var value = element.Attributes()
                        .FirstOrDefault(attribute => string.Equals(
                            attribute.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                        ?.Value
                    ?? element.Elements()
                        .FirstOrDefault(child =>
                            string.Equals(child.Name.LocalName, name, StringComparison.OrdinalIgnoreCase) &&
                            !child.HasElements)
                        ?.Value;

                // Whitespace-only values are skipped; the returned value is trimmed.
                if (value?.Trim() is { Length: > 0 } said)
                {
                    return said;
                }
            }

            return null;
        }
    }
}
