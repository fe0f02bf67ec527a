using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The portable document part — every effect a part makes, carried in a blob that travels
/// through any .docx editor intact.
///
/// Wire (v2): a single namespaced document element holding the part as JSON in a CDATA section.
/// That XML can also be carried as WellaNorPart0..n custom document properties: base64
/// chunks of up to 255 chars, counted by WellaNorPartChunks.
/// Markup in any other namespace is not a part. The v1 element parses as legacy; ToXml emits
/// only v2.
/// </summary>
public static class DocumentPart
{
    public const string Namespace = "urn:lornetec:create:document:v2";
    public const string LegacyNamespace = "urn:lornetec:create:document:v1";
    public const int Format = 2;
    public const string ChunkPrefix = "WellaNorPart";
    public const string ChunkCount = "WellaNorPartChunks";
    public const int ChunkLength = 255;
    private static readonly XName Root = XName.Get("document", Namespace);
    private static readonly XName LegacyRoot = XName.Get("document", LegacyNamespace);
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// The document XML carrying the part: the v2 document element with the content, stamped as
    /// the current format, serialized as JSON in a CDATA section.
    /// </summary>
    public static string ToXml(DocumentPartContent content)
    {
        // The with expression stamps the current format on a copy, so content read as legacy
        // format 1 is written back as format 2.
        string payload = JsonSerializer.Serialize(content with { Format = Format }, CreateJson.Options);
        XDocument document = new(new XElement(Root, new XCData(payload)));
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Splits a document XML string into 255-char base64 chunks of its UTF-8 bytes.
    /// </summary>
    public static IReadOnlyList<string> ToChunks(string xml)
    {
        // Chunks are cut from the base64 text rather than the bytes, so no chunk ends
        // mid-character and every chunk but the last is exactly 255 chars. For example, 1,000
        // bytes encode to 1,336 chars, giving five full chunks and one of 61.
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        return encoded.Chunk(ChunkLength).Select(chunk => new string(chunk)).ToList();
    }

    /// <summary>
    /// Reads the part from a docx package: first from the chunked custom document properties,
    /// then from the package's custom XML item parts. Returns null when neither holds a part or
    /// the package is not a readable zip.
    /// </summary>
    public static DocumentPartContent? FromDocx(byte[] docx)
    {
        const int maximumEntryBytes = 32 * 1024 * 1024;

        try
        {
            using ZipArchive archive = new(new MemoryStream(docx), ZipArchiveMode.Read);

            // Every entry with this name is tried in archive order, and the first one that
            // reassembles into a part wins.
            foreach (ZipArchiveEntry entry in archive.Entries.Where(entry => entry.FullName == "docProps/custom.xml"))
            {
                try
                {
                    if (FromChunks(PropertiesOf(entry)) is DocumentPartContent fromChunks)
                    {
                        return fromChunks;
                    }
                }
                catch (XmlException)
                {
                    // A malformed properties part falls through to the custom XML items below.
                }
            }

            // Custom XML item parts, skipping their itemProps companions.
            foreach (ZipArchiveEntry item in archive.Entries.Where(entry =>
                entry.FullName.StartsWith("customXml/item", StringComparison.Ordinal)
                && !entry.FullName.Contains("Props", StringComparison.Ordinal)))
            {
                using Stream entryStream = item.Open();
                // Items are tried in archive order. XML with any other root parses to null and is
                // passed over.
                if (SizeLimits.ReadText(entryStream, maximumEntryBytes) is string itemXml
                    && Parse(itemXml) is DocumentPartContent fromItem)
                {
                    return fromItem;
                }
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
        }

        return null;
    }

    /// <summary>
    /// The custom document properties of a docx package, by name. Empty when the package has no
    /// docProps/custom.xml or cannot be read.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PropertiesOf(byte[] docx)
    {
        try
        {
            using ZipArchive archive = new(new MemoryStream(docx), ZipArchiveMode.Read);

            return archive.GetEntry("docProps/custom.xml") is { } custom
                ? PropertiesOf(custom)
                : new Dictionary<string, string>();
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// This is the same 32 MiB cap as in FromDocx, 33,554,432 bytes.
    /// </summary>
    private const int maximumEntryBytes = 32 * 1024 * 1024;

    private static Dictionary<string, string> PropertiesOf(ZipArchiveEntry custom)
    {
        using Stream entry = custom.Open();

        string? part = SizeLimits.ReadText(entry, maximumEntryBytes);

        XElement? properties = part is null ? null : XDocument.Parse(part).Root;

        return properties is null
            ? []
            : properties.Elements()
                .Where(property => property.Attribute("name") is not null)
                .GroupBy(property => property.Attribute("name")!.Value)
                .ToDictionary(group => group.Key, group => group.First().Value);
    }

    /// <summary>
    /// Reassembles a part from WellaNorPartN properties. Returns null when the chunk count is
    /// absent or not a number, any chunk is missing, or the joined chunks do not decode to a part.
    /// </summary>
    public static DocumentPartContent? FromChunks(IReadOnlyDictionary<string, string> properties)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so "-1" or " 3" returns
        // null. A count of 0 joins to empty text, which Parse also turns into null.
        if (!properties.TryGetValue(ChunkCount, out string? raw)
            || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int count))
        {
            return null;
        }

        StringBuilder encoded = new();

        for (int index = 0; index < count; index++)
        {
            // Chunk names are numbered from 0 with no padding, using invariant digits. A gap
            // anywhere discards the whole part.
            if (!properties.TryGetValue(ChunkPrefix + index.ToString(CultureInfo.InvariantCulture), out string? chunk))
            {
                return null;
            }

            encoded.Append(chunk);
        }

        try
        {
            // The strict decoder throws on invalid bytes instead of substituting replacement
            // characters, so a damaged chunk yields null rather than mangled XML.
            return Parse(StrictUtf8.GetString(Convert.FromBase64String(encoded.ToString())));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            // Base64 and UTF-8 failures both mean the same thing: one chunk is corrupt.
            return null;
        }
    }

    /// <summary>
    /// Parses one part body from XML: a v2 or legacy v1 document element whose text holds the
    /// JSON. Returns null when no part markup is found or the XML or JSON is malformed.
    /// </summary>
    public static DocumentPartContent? Parse(string xml)
    {
        // This returns early so blank text never reaches the XML parser.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            // Only a root that is exactly the v2 or v1 element counts, so a part nested inside
            // another element is not found. Value joins all descendant text, including the CDATA.
            XElement? root = XDocument.Parse(xml).Root;

            // The v1 legacy element still parses, marked as format 1.
            return root?.Name == LegacyRoot
                ? JsonSerializer.Deserialize<DocumentPartContent>(root.Value, CreateJson.Stored) is { } legacy
                    ? legacy with { Format = 1 }
                    : null
                : root?.Name == Root
                    ? JsonSerializer.Deserialize<DocumentPartContent>(root.Value, CreateJson.Stored)
                    : null;
        }
        catch (Exception exception) when (exception is XmlException or JsonException)
        {
            return null;
        }
    }
}
