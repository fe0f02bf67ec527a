using DocumentFormat.OpenXml;
using Lornetec.Docx.Format;
using static Lornetec.Docx.Processor.TrackedRevisionParts;

namespace Lornetec.Docx.Processor;

/// <summary>Accepts every tracked change in a document, as Word's Accept All does.</summary>
public static class InPlaceRevisionAcceptor
{
    /// <param name="autoSave">Whether the changed parts are saved into the package straight away.</param>
    public static void AcceptRevisionsInPlace(DocxDocument document, bool autoSave)
    {
        foreach (var root in Roots(document))
            Accept(root);
        if (autoSave)
            document.Package.Save();
    }

    private static void Accept(OpenXmlElement root)
    {
        // Deleted content goes: deleted or moved-away runs, and the rows and cells marked deleted.
        foreach (var mark in Marks(root, "del", "moveFrom").Where(mark => !OnProperties(mark)))
            mark.Remove();
        foreach (var row in Marks(root, "del").Where(mark => mark.Parent?.LocalName == "trPr").Select(mark => mark.Parent!.Parent))
            if (row?.Parent is not null)
                row.Remove();
        foreach (var cell in Marks(root, "cellDel").Select(mark => mark.Parent?.Parent))
            if (cell?.Parent is not null)
                cell.Remove();

        // A deleted paragraph mark joins the paragraph to the one after it, which keeps its own properties.
        foreach (var mark in Marks(root, "del", "moveFrom").Where(mark => mark.Parent?.LocalName == "rPr" && mark.Parent.Parent?.LocalName == "pPr"))
        {
            var paragraph = mark.Parent!.Parent!.Parent;
            mark.Remove();
            if (paragraph?.NextSibling() is { LocalName: "p" } next && next.NamespaceUri == WordprocessingMl)
            {
                var moved = paragraph.ChildElements.Where(child => child.LocalName != "pPr").ToList();
                OpenXmlElement? at = next.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties>();
                foreach (var child in moved)
                {
                    child.Remove();
                    at = at is null ? next.PrependChild(child) : next.InsertAfter(child, at);
                }
                paragraph.Remove();
            }
        }

        // Inserted and moved-in content stays, without its mark.
        foreach (var mark in Marks(root, "ins", "moveTo").Where(mark => !OnProperties(mark)))
        {
            foreach (var child in mark.ChildElements.ToList())
            {
                child.Remove();
                mark.InsertBeforeSelf(child);
            }
            mark.Remove();
        }

        // What is left is marks alone: inserted paragraph marks, rows and cells, move bounds, earlier formatting.
        foreach (var mark in root.Descendants().Where(IsMark).ToList())
            mark.Remove();
    }

    private static List<OpenXmlElement> Marks(OpenXmlElement root, params string[] names) =>
        root.Descendants().Where(each => each.NamespaceUri == WordprocessingMl && names.Contains(each.LocalName)).ToList();

    /// <summary>A mark inside run or row properties marks the paragraph mark or the row, not content of its own.</summary>
    private static bool OnProperties(OpenXmlElement mark) => mark.Parent?.LocalName is "rPr" or "trPr";
}
