using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.Docx.Format;

namespace Lornetec.Docx.Processor;

/// <summary>The parts of a Word file that can carry tracked changes, and the names of the marks that record them.</summary>
internal static class TrackedRevisionParts
{
    public const string WordprocessingMl = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>Marks that hold inserted (ins, moveTo) or deleted (del, moveFrom) content, or mark a paragraph mark, row or cell so.</summary>
    public static readonly HashSet<string> Content = ["ins", "del", "moveFrom", "moveTo", "cellIns", "cellDel", "cellMerge"];

    /// <summary>Marks that only bound a move or record formatting as it was before a change.</summary>
    public static readonly HashSet<string> Records =
    [
        "moveFromRangeStart", "moveFromRangeEnd", "moveToRangeStart", "moveToRangeEnd",
        "customXmlInsRangeStart", "customXmlInsRangeEnd", "customXmlDelRangeStart", "customXmlDelRangeEnd",
        "customXmlMoveFromRangeStart", "customXmlMoveFromRangeEnd", "customXmlMoveToRangeStart", "customXmlMoveToRangeEnd",
        "rPrChange", "pPrChange", "sectPrChange", "tblPrChange", "trPrChange", "tcPrChange", "tblGridChange",
        "tblPrExChange", "numberingChange",
    ];

    public static IEnumerable<OpenXmlPartRootElement> Roots(DocxDocument document)
    {
        var main = document.Package.MainDocumentPart;
        if (main is null)
            yield break;
        IEnumerable<OpenXmlPart?> parts =
        [
            main,
            .. main.HeaderParts,
            .. main.FooterParts,
            main.FootnotesPart, main.EndnotesPart, main.WordprocessingCommentsPart,
            main.StyleDefinitionsPart, main.NumberingDefinitionsPart,
        ];
        foreach (var part in parts)
            if (part?.RootElement is { } root)
                yield return root;
    }

    public static bool IsMark(OpenXmlElement element) =>
        element.NamespaceUri == WordprocessingMl && (Content.Contains(element.LocalName) || Records.Contains(element.LocalName));
}
