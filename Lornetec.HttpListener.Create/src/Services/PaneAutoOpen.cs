/*
 * Rewrites a .docx in memory so that Word shows one add-in's task pane when the document opens.
 * Add copies the bytes into a growable stream and opens the package for editing. It then removes
 * each web extension part whose reference id is one of the known add-ins, along with the task
 * panes that point at it. Finally it adds a new extension and a right-docked task pane that refers
 * to it. Read and Write handle all part XML here; Read returns null for an empty part, so a new
 * task panes part starts from an empty root.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Makes Word open the add-in's task pane when the document opens. Existing web extension parts
/// that reference any of our add-ins are removed together with their task panes, then one web
/// extension for the channel's add-in is written with Office.AutoShowTaskpaneWithDocument set and a
/// task pane docked on the right that refers to it.
/// </summary>
public static class PaneAutoOpen
{
    private static readonly XNamespace We = "http://schemas.microsoft.com/office/webextensions/webextension/2010/11";
    private static readonly XNamespace Wetp = "http://schemas.microsoft.com/office/webextensions/taskpanes/2010/11";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// The add-in id per release channel; any other channel gets the production id.
    internal static string AddinId(string channel) => channel switch
    {
        "alpha" => "00000000-0000-0000-0000-000000000001",
        "beta" => "00000000-0000-0000-0000-000000000002",
        "dev" => "00000000-0000-0000-0000-000000000003",
        _ => "00000000-0000-0000-0000-000000000004",
    };

    /// <summary>
    /// Ids for all the channels. IsCreates compares against them case-insensitively; "win" falls
    /// through to the default id.
    /// </summary>
    private static readonly string[] CreateAddins = [AddinId("alpha"), AddinId("beta"), AddinId("dev"), AddinId("win")];

    public static byte[] Add(byte[] docx, string channel)
    {
        // The package is edited in place, so it needs a stream that can grow; a MemoryStream built
        // directly over the input array could not expand.
        using var buffer = new MemoryStream();
        buffer.Write(docx);
        using (var word = WordprocessingDocument.Open(buffer, isEditable: true))
        {
            var part = word.WebExTaskpanesPart ?? word.AddWebExTaskpanesPart();
            var doc = Read(part) ?? new XDocument(new XElement(Wetp + "taskpanes"));
            // ToList takes a snapshot of the matching parts, because DeletePart changes this
            // collection while the loop runs.
            foreach (var old in part.WebExtensionParts.Where(IsCreates).ToList())
            {
                // The relationship id has to be read before DeletePart, since task panes refer to
                // the part by this id.
                var oldId = part.GetIdOfPart(old);
                doc.Root!.Elements(Wetp + "taskpane")
                    .Where(pane => (string?)pane.Element(Wetp + "webextensionref")?.Attribute(R + "id") == oldId)
                    .Remove();
                part.DeletePart(old);
            }
            var added = part.AddNewPart<WebExtensionPart>();
            Write(added, new XDocument(new XElement(We + "webextension",
                new XAttribute(XNamespace.Xmlns + "we", We),
                new XAttribute("id", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"),
                new XElement(We + "reference",
                    new XAttribute("id", AddinId(channel)),
                    new XAttribute("version", "1.0.0.0"),
                    new XAttribute("store", "EXCatalog"),
                    new XAttribute("storeType", "EXCatalog")),
                new XElement(We + "alternateReferences"),
                new XElement(We + "properties",
                    new XElement(We + "property",
                        new XAttribute("name", "Office.AutoShowTaskpaneWithDocument"),
                        new XAttribute("value", "true"))),
                new XElement(We + "bindings"),
                new XElement(We + "snapshot", new XAttribute(XNamespace.Xmlns + "r", R)))));
            // The row is the count of panes still present. For example, with two unrelated panes
            // left, the new pane gets row 2 and sits after them.
            doc.Root!.Add(new XElement(Wetp + "taskpane",
                new XAttribute("dockstate", "right"),
                new XAttribute("visibility", "0"),
                new XAttribute("width", "410"),
                new XAttribute("row", doc.Root!.Elements(Wetp + "taskpane").Count()),
                new XElement(Wetp + "webextensionref", new XAttribute(XNamespace.Xmlns + "r", R),
                    new XAttribute(R + "id", part.GetIdOfPart(added)))));
            // Write opens the stream with FileMode.Create, so the whole task panes XML is replaced
            // with the edited document.
            Write(part, doc);
        }
        // The using block has already closed the package, so its changes are flushed into the
        // buffer before the bytes are copied out.
        return buffer.ToArray();
    }

    private static bool IsCreates(WebExtensionPart part)
    {
        // A missing element or attribute anywhere along this chain gives null, so such parts are
        // never treated as ours and are kept.
        var id = Read(part)?.Root?.Element(We + "reference")?.Attribute("id")?.Value;
        return id is not null && CreateAddins.Contains(id, StringComparer.OrdinalIgnoreCase);
    }

    private static XDocument? Read(OpenXmlPart part)
    {
        using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
        return stream.Length == 0 ? null : XDocument.Load(stream);
    }

    private static void Write(OpenXmlPart part, XDocument xml)
    {
        xml.Declaration = new XDeclaration("1.0", "UTF-8", "yes");
        using var stream = part.GetStream(FileMode.Create);
        xml.Save(stream);
    }
}
