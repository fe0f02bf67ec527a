using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A term that the agreement defines, as the template marked it.
/// </summary>
/// <param name="Term">
/// The tag's own identifier - the key the agreement's request gives the
/// term's meaning by.
/// </param>
/// <param name="InBody">
/// Whether the term stands in the document's body, outside any text box.
/// </param>
/// <param name="Inline">
/// Whether the term shares a paragraph with other text. Such a term is filled
/// into its paragraph in place; one on a line of its own stands as a block,
/// taking its own paragraph.
/// </param>
public sealed record FoundTerm(
    string ClauseId,
    string Term,
    bool InBody,
    bool Inline);

/// <summary>
/// What the template asks of an agreement built against it - the slots it
/// offers, the regions a clause's content may stand in, and the terms it
/// defines, as the template itself marks them.
/// </summary>
public sealed class TemplateLayout
{
    /// <summary>
    /// Every slot the template offers, as the request names it.
    /// </summary>
    public required IReadOnlyList<FoundSlot> Slots { get; init; }

    /// <summary>
    /// Every region the template offers a clause's content to stand in.
    /// </summary>
    public required IReadOnlyList<FoundRegion> Regions { get; init; }

    /// <summary>The regions each of the template's slots stands within, as
    /// the request names them.</summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> SlotWithin { get; init; }

    /// <summary>What the template does with a part of itself an agreement
    /// cannot carry, as a phrase reading after "It uses".</summary>
    public required IReadOnlyList<string> NotForAClause { get; init; }

    /// <summary>Every clause reference the template marks.</summary>
    public IReadOnlyList<FoundReference> References { get; init; } = [];

    /// <summary>The terms the template defines, each with its role recorded.</summary>
    public IReadOnlyList<FoundTerm> Terms { get; init; } = [];

    /// <summary>Every style the document defines, whether or not anything
    /// uses it.</summary>
    public IReadOnlySet<string> Styles { get; init; } = new HashSet<string>();

    /// <summary>The styles among them that the template reads as numbered.</summary>
    public IReadOnlySet<string> NumberedStyles { get; init; } = new HashSet<string>();

    /// <summary>Reads the slots and regions a template offers.</summary>
    public static TemplateLayout Read(string path)
    {
        // The document is disposed when this returns, so the layout must keep nothing that still
        // reads from it.
        using var document = WordprocessingDocument.Open(path, isEditable: false, WordFile.Settings);
        return Read(document);
    }

    /// <summary>Reads the slots and regions a template offers from one already open.</summary>
    public static TemplateLayout Read(WordprocessingDocument document)
    {
        // May be null; then no story equals it, so every region and term reads as outside the body
        // and no body checks run.
        var agreement = document.MainDocumentPart?.Document?.Body;
        var regions = new List<FoundRegion>();
        var terms = new List<FoundTerm>();
        var within = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var references = new List<FoundReference>();
        foreach (var story in TemplateSlots.Stories(document))
        {
            references.AddRange(ClauseReferences.Find(story, story == agreement));
            foreach (var sdt in story.Descendants<SdtElement>())
            {
                var tag = DocumentAssembly.TagOf(sdt);
                var around = sdt.Ancestors<SdtElement>();
                // Ancestors walks outward from the nearest control, so Reverse puts the outermost
                // region first: region A holding B holding this control gives [A, B]. Controls
                // that are not regions drop out at OfType.
                var nesting = around
                    .Select(around => RegionTag.Parse(DocumentAssembly.TagOf(around))?.Path)
                    .OfType<string>()
                    .Reverse();
                // Kept as a list so regions beside it in the row can be added below.
                var containing = nesting.ToList();
                // A region tagged in another cell of the same row counts as
                // one this one stands within too.
                var row = sdt.Ancestors<TableRow>().FirstOrDefault();
                if (row is not null)
                {
                    // This skips the control itself, any control that encloses it (already counted
                    // by nesting), and controls inside a table nested in this row, whose nearest
                    // row is another one.
                    foreach (var other in row.Descendants<SdtElement>()
                        .Where(other => other != sdt
                            && !other.Descendants().Contains(sdt)
                            && other.Ancestors<TableRow>().FirstOrDefault() == row))
                    {
                        var beside = RegionTag.Parse(DocumentAssembly.TagOf(other))?.Path;
                        if (beside is not null && !containing.Contains(beside))
                        {
                            // Regions beside it go ahead of the nesting, as outermost. Several
                            // land in reverse document order, and a name already present is not
                            // added twice.
                            containing.Insert(0, beside);
                        }
                    }
                }
                // A tag that reads as a region is never also taken as a slot or a term.
                if (RegionTag.Parse(tag) is (var templateId, var path))
                {
                    regions.Add(new FoundRegion
                    {
                        TemplateId = templateId,
                        Path = path,
                        // In the body story and outside any text box.
                        InBody = story == agreement
                            && !sdt.Ancestors<TextBoxContent>().Any(),
                        // A block-level content control rather than one
                        // inside a paragraph.
                        Block = sdt is SdtBlock,
                        InCell = sdt.Ancestors<TableCell>().Any(),
                        // The regions this one stands within.
                        Within = containing,
                    });
                }
                else if (SlotTag.Parse(tag) is (_, var holds))
                {
                    // The first occurrence of a slot records what it stands
                    // within.
                    within.TryAdd(holds, containing);
                }
                else if (TermTag.Parse(tag) is (var clauseId, var term))
                {
                    terms.Add(new FoundTerm(clauseId, term,
                        InBody: story == agreement && !sdt.Ancestors<TextBoxContent>().Any(),
                        Inline: sdt is SdtRun));
                }
            }
        }
        // What the body uses that an agreement cannot carry.
        var notForAClause = new List<string>();
        // Only the body is checked here; other stories add nothing to this list.
        if (agreement is not null)
        {
            // The body's own closing SectionProperties is a child of Body; any other sits in a
            // paragraph and marks a break partway through.
            if (agreement.Descendants<SectionProperties>()
                .Any(section => section.Parent is not Body))
            {
                notForAClause.Add("a section break");
            }
            // Numbering on a style lives in the styles part, so any found in the body's paragraph
            // properties is set directly.
            if (agreement.Descendants<NumberingProperties>()
                .Any(numbering => numbering.Parent is ParagraphProperties))
            {
                notForAClause.Add("numbering set on a paragraph rather than by its style");
            }
            // Drawing covers DrawingML images and Picture covers the older VML form; either
            // counts.
            if (agreement.Descendants<Drawing>().Any() || agreement.Descendants<DocumentFormat.OpenXml.Wordprocessing.Picture>().Any())
            {
                notForAClause.Add("a picture");
            }
            // Only a link with a relationship id points at an address.
            if (agreement.Descendants<DocumentFormat.OpenXml.Wordprocessing.Hyperlink>()
                .Any(link => link.Id?.Value is not null))
            {
                notForAClause.Add("a link to an address");
            }
        }
        var numbering = WordNumbering.Of(document);
        // What the document names at all - whether or not anything uses it.
        var styles = document.MainDocumentPart?.StyleDefinitionsPart?.Styles?
                .Elements<Style>().Select(style => style.StyleId?.Value)
                .OfType<string>().ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>();
        // NumberedStyles is always a subset of Styles, compared by exact style id. With no styles
        // part, both are empty.
        return new TemplateLayout
        {
            Slots = TemplateSlots.Read(document),
            Regions = regions,
            Terms = terms,
            SlotWithin = within,
            NotForAClause = notForAClause,
            References = references,
            Styles = styles,
            NumberedStyles = styles.Where(numbering.IsNumberedStyle).ToHashSet(StringComparer.Ordinal),
        };
    }
}
