/*
 * Finds old document-ID stamps in Word content and takes them out. A stamp is a field whose
 * instruction matches a built-in pattern or names one of the caller's DOCPROPERTY/DOCVARIABLE
 * entries, or a set of styled trailer runs inside a prefixed bookmark. Handle collects both kinds
 * from one element tree and then removes each stamp. Under Replace it leaves a tagged empty
 * content control in the stamp's place, and under Remove it also drops paragraphs left empty.
 * InParts runs Handle on each distinct header and footer of an in-memory .docx and returns each
 * changed part as a standalone flat-OPC document.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

public static partial class OldDocIdStamps
{
    /// <summary>
    /// IsStamp tests a field instruction against each of these patterns.
    /// </summary>
    private static readonly (string Name, Regex Pattern)[] Fields =
    [
        ("Innova", InnovaField()),
        ("DocXtools", DocXtoolsField()),
        ("ndOffice", NdOfficeField()),
        ("iManage", ImanageField()),
    ];

    /// <summary>
    /// Bookmark names are compared to this prefix case-insensitively, so any name starting with it
    /// counts.
    /// </summary>
    private const string MacPacBookmark = "_zzmpTrailer";
    public static bool Handle(OpenXmlElement root, OldStampHandling handling, IReadOnlyCollection<string> firmFields)
    {
        if (handling is OldStampHandling.Leave)
            return false;
        // All stamps are collected before Take runs, because the trailer scan removes bookmarks as
        // it is enumerated.
        var stamps = FieldStamps(root, firmFields).Concat(MacPacStamps(root)).ToList();
        foreach (var stamp in stamps)
            Take(stamp, handling);
        return stamps.Count > 0;
    }

    public static IReadOnlyList<OldStampPart> InParts(
        byte[] docx, OldStampHandling handling, IReadOnlyCollection<string> firmFields, string replaceIn)
    {
        if (handling == OldStampHandling.Leave)
            return [];
        // The bytes are copied into an expandable stream so the package can be opened for editing.
        // The edits are never written back to docx; each changed part is only serialized on its
        // own.
        using var stream = new MemoryStream();
        stream.Write(docx);
        using var package = WordprocessingDocument.Open(stream, isEditable: true);
        if (package.MainDocumentPart?.Document?.Body is null)
            return [];
        var parts = new List<OldStampPart>();
        // Relationship ids are deduplicated so a part shared by several sections is handled once
        // and reported with the first section index. For example, if sections 0 and 2 both use
        // rId7, there is one entry with index 0.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sections = package.MainDocumentPart.Document.Body.Descendants<SectionProperties>().ToList();
        for (var index = 0; index < sections.Count; index++)
        foreach (var reference in sections[index].Elements<HeaderFooterReferenceType>())
        {
            if (reference.Id?.Value is not { } id || !seen.Add(id))
                continue;
            if (package.MainDocumentPart.GetPartById(id) is not { } part || part.RootElement is not { } part_root)
                continue;
            var kind = reference is HeaderReference ? "header" : "footer";
            // Only the replaceIn kind gets the caller's handling; stamps in the other kind are
            // always removed outright.
            var partHandling = kind == replaceIn ? handling : OldStampHandling.Remove;
            // Parts without a stamp are not reported.
            if (!Handle(part_root, partHandling, firmFields))
                continue;
            parts.Add(new OldStampPart(index, kind,
                PlaceOf(reference.Type?.Value), Package(package.MainDocumentPart, part, part_root)));
        }
        return parts;
    }
    /// <summary>
    /// A Default or missing reference type maps to Primary.
    /// </summary>
    private static string PlaceOf(HeaderFooterValues? type) =>
        type == HeaderFooterValues.First ? "FirstPage" :
        type == HeaderFooterValues.Even ? "EvenPages" : "Primary";
    // A header or footer part as its own flat-OPC document: its relationships and the
    // source's styles are carried over and its content is cloned into the body, leaving
    // the source part untouched.
    private static string Package(MainDocumentPart source, OpenXmlPart part, OpenXmlElement root)
    {
        using var stream = new MemoryStream();
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = package.AddMainDocumentPart();
            // Child parts such as images keep their relationship ids, so r:id references in the
            // cloned content still resolve.
            foreach (var pair in part.Parts)
                main.AddPart(pair.OpenXmlPart, pair.RelationshipId);
            foreach (var link in part.HyperlinkRelationships)
                main.AddHyperlinkRelationship(link.Uri, link.IsExternal, link.Id);
            if (source.StyleDefinitionsPart is { } styles)
                main.AddPart(styles);
            var copies = root.ChildElements.Select(child =>
                child.CloneNode(true)).ToArray();
            main.Document = new Document(new Body(copies));
            main.Document.Save();
            // The package is serialized before the using block closes it.
            return package.ToFlatOpcString();
        }
    }

    internal static bool IsStamp(string instruction, IReadOnlyCollection<string> firmFields)
    {
        // Quotes become spaces, so a quoted name like DOCPROPERTY "ClientId" matches just like a
        // bare one. The (\s|$) ending stops the firm name ClientId from matching ClientIdOld.
        var plain = instruction.Replace('"', ' ');
        return Fields.Any(field => field.Pattern.IsMatch(plain)) ||
            firmFields.Any(name => Regex.IsMatch(plain,
                @"\b(DOCPROPERTY|DOCVARIABLE)\s+" + Regex.Escape(name) + @"(\s|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }

    private static IEnumerable<List<OpenXmlElement>> FieldStamps(
        OpenXmlElement root, IReadOnlyCollection<string> firmFields)
    {
        // Only outermost simple fields are tested, so a stamp nested in another simple field goes
        // out with its outer field.
        foreach (var field in root.Descendants<SimpleField>().Where(simpleField => !simpleField.Ancestors<SimpleField>().Any()).ToList())
        {
            var instruction = (string?)field.Instruction ?? string.Empty;
            if (IsStamp(instruction, firmFields))
                yield return [field];
        }
        // This list acts as a stack of complex fields that have begun but not yet ended.
        var open = new List<(List<OpenXmlElement> Runs, StringBuilder Text)>();
        foreach (var run in root.Descendants<Run>().ToList())
        {
            var fldChar = run.GetFirstChild<FieldChar>();
            var fldCharType = fldChar?.FieldCharType?.Value;
            if (fldCharType is not null && fldCharType == FieldCharValues.Begin)
                open.Add(([], new StringBuilder()));
            if (open.Count == 0)
                continue;
            // Each run inside an open field is credited to the outermost field, so nested fields'
            // runs are removed together with it.
            open[0].Runs.Add(run);
            // Code text goes to every open field, so an outer field's text includes its nested
            // codes. For example, { IF x { DOCVARIABLE Name } } is judged on the whole text.
            foreach (var part in run.Elements<FieldCode>())
                foreach (var field in open)
                    field.Text.Append(part.Text);
            if (fldCharType is null || fldCharType != FieldCharValues.End)
                continue;
            // An End closes the innermost field, and a field is tested only when the stack
            // empties. A stray End was already skipped above, and a Begin that never ends is never
            // yielded.
            var completed = open[^1];
            open.RemoveAt(open.Count - 1);
            if (open.Count == 0 && IsStamp(completed.Text.ToString(), firmFields))
                yield return completed.Runs;
        }
    }

    private static IEnumerable<List<OpenXmlElement>> MacPacStamps(OpenXmlElement root)
    {
        // MacPac marks its trailer with a named bookmark and a marker style rather than
        // a field: the styled runs between the bookmark's start and end go, together
        // with the bookmark.
        foreach (var start in root.Descendants<BookmarkStart>()
            .Where(bookmark => bookmark.Name?.Value?.StartsWith(MacPacBookmark,
                StringComparison.OrdinalIgnoreCase) ?? false).ToList())
        {
            // The matching end is searched by id across the whole root and may be null.
            var end = root.Descendants<BookmarkEnd>().FirstOrDefault(bookmark =>
                bookmark.Id?.Value == start.Id?.Value);
            // This walks the start's following siblings up to the end. If the end is missing or
            // not a sibling, it runs to the end of the parent, and runs nested in other elements
            // are included.
            var runs = start.ElementsAfter()
                .TakeWhile(element => element != end)
                .SelectMany(element => element is Run run ? [run] : element.Descendants<Run>())
                .Where(IsMacPacStyled).Cast<OpenXmlElement>().ToList();
            // With no styled run, the bookmark is kept.
            if (runs.Count == 0)
                continue;
            // Removing the bookmark mid-enumeration is possible because the query above was
            // materialized with ToList.
            start.Remove();
            end?.Remove();
            yield return runs;
        }
    }

    /// <summary>
    /// A run matches by its own style or by the style of its paragraph.
    /// </summary>
    private static bool IsMacPacStyled(Run run) =>
        IsMacPacStyle(run.RunProperties?.RunStyle?.Val?.Value) ||
        IsMacPacStyle(run.Ancestors<Paragraph>().FirstOrDefault()
            ?.ParagraphProperties?.ParagraphStyleId?.Val?.Value);

    private static bool IsMacPacStyle(string? style) =>
        style is not null && (style.StartsWith(
            "MacPacTrailer", StringComparison.OrdinalIgnoreCase) ||
            style.StartsWith("zzmp", StringComparison.OrdinalIgnoreCase));

    private static void Take(List<OpenXmlElement> elements, OldStampHandling handling)
    {
        // Paragraphs are captured first because removed elements lose their ancestors. Distinct
        // makes a paragraph with several stamp runs get checked once.
        var paragraphs = elements.Select(element => element.Ancestors<Paragraph>().FirstOrDefault())
            .OfType<Paragraph>().Distinct().ToList();
        // For a complex field, elements[0] is the Begin run, so the control lands where the field
        // started.
        if (handling == OldStampHandling.Replace)
            elements[0].InsertBeforeSelf(Control());
        foreach (var element in elements)
            element.Remove();
        // Under any handling other than Remove, paragraphs are left as they are.
        if (handling != OldStampHandling.Remove)
            return;
        // A paragraph is dropped only if nothing remains in it but properties, bookmarks and
        // proofing marks.
        // A table cell's only paragraph is kept, because a cell must hold at least one paragraph.
        foreach (var paragraph in paragraphs.Where(paragraph => !paragraph.Elements().Any(element =>
            element is not (ParagraphProperties or BookmarkStart or BookmarkEnd or ProofError)) &&
            !(paragraph.Parent is TableCell cell && cell.Elements<Paragraph>().Count() == 1)))
            paragraph.Remove();
    }

    /// <summary>
    /// The inline content control carries only the tag and alias, with empty content.
    /// </summary>
    private static SdtRun Control() => new(
        new SdtProperties(new Tag { Val = "lornetec:docid" }, new SdtAlias { Val = "DocID" }),
        new SdtContentRun());
    /// <summary>
    /// This matches the location variable or the ID property; (\s|$) stops SWDocID from matching a
    /// longer property name.
    /// </summary>
    [GeneratedRegex(@"\bDOCVARIABLE\s+SWDocIDLocation\b|\bDOCPROPERTY\s+SWDocID(\s|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InnovaField();

    [GeneratedRegex(@"\bDOCPROPERTY\s+DOCXDOCID\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DocXtoolsField();

    [GeneratedRegex(@"\bDOCVARIABLE\s+ndGeneratedStamp\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NdOfficeField();

    /// <summary>
    /// An optional dotted prefix is allowed, as in DOCPROPERTY x.imProfileDocNum.
    /// </summary>
    [GeneratedRegex(@"\bDOCPROPERTY\s+(\S+\.)?imProfileDocNum\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ImanageField();
}
