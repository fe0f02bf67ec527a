using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Builds a region's authored OOXML as a standalone flat-OPC package, for driving the layout
/// service's docx input. A region carries no Markup of its own — its markup is the OOXML of
/// the elements it spans (<see cref="AssemblyPart.Authored"/>) — and the authored parts here
/// are exactly what <see cref="DocumentAssembly"/> packages for whole-document rendition: the
/// spanned blocks with their section properties, body-scoped style definitions merged in, and
/// every numbering, header, footer and footnotes part the document draws on. So a region is
/// laid out on its own at its own width, with its original OOXML properties — shading and
/// margins included — and its own layout measures the band it actually needs
/// instead of estimating the block's height out of proportion.
/// </summary>
public static class RegionOoxml
{
    /// <summary>
    /// The standalone package for <paramref name="region"/>: the spanned content blocks
    /// packaged alone. Null when the body has no matching content control.
    /// </summary>
    public static string? Block(AssembledDocument assembled, PlacedRegion region)
    {
        // The first control whose tag matches wins, so any later control with the same tag is
        // never packaged.
        var block = Find(assembled, region);
        return block == null ? null : Package(assembled.Document, [block]);
    }

    /// <summary>One package per grid cell of a placed row, in cell order — the same cells
    /// <see cref="RegionContents.Row(AssembledDocument, PlacedRegion)"/> renders.</summary>
    public static IReadOnlyList<string>? Cells(AssembledDocument assembled, PlacedRegion region)
    {
        if (Find(assembled, region) is not TableRow row)
        {
            return null;
        }
        // Cell properties are valid only inside a cell, so each package's body holds just the
        // cell's block content.
        return [.. row.Elements<TableCell>().Select(cell => Package(assembled.Document,
            [.. cell.ChildElements.Where(child => child is not TableCellProperties)]))];
    }

    /// <summary>
    /// The standalone package for the original table containing a placed row,
    /// carrying the source grid and its non-row properties around a single authored row —
    /// so the layout service's column resolver sees the original split and width constraints
    /// rather than a bare row (which draws at natural cell widths above the container).
    /// Null when <paramref name="region"/> is not a row.
    /// </summary>
    public static string? Table(AssembledDocument assembled, PlacedRegion region)
    {
        if (Find(assembled, region) is not TableRow row || row.Parent is not Table source)
        {
            return null;
        }
        // The order is properties, grid, then the row, which is the order a table takes them in.
        // The table's other rows are left out, so the row keeps the source column split.
        var parts = source.Elements<TableProperties>().Concat<OpenXmlElement>(source.Elements<TableGrid>())
            .Select(part => part.CloneNode(true)).ToList();
        parts.Add(row.CloneNode(true));
        return Package(assembled.Document, [new Table([.. parts])]);
    }

    /// <summary>Each cell's background color as the source document draws it, aligned
    /// with <see cref="Cells"/> — empty when the cell has none. These are painted under the
    /// layout service's output, so a cell exactly as wide as its layout band doesn't vanish under
    /// the transparent work area.</summary>
    public static IReadOnlyList<string>? Shading(AssembledDocument assembled, PlacedRegion region)
    {
        if (Find(assembled, region) is not TableRow row)
        {
            return null;
        }
        return [.. row.Elements<TableCell>().Select(cell =>
        {
            var fill = cell.TableCellProperties?.Shading?.Fill?.Value;
            // A fill of "auto" draws no color of its own, so it counts the same as no fill and
            // gives null.
            return fill == null || fill.Equals("auto", StringComparison.OrdinalIgnoreCase) ? null : fill;
        })];
    }

    /// <summary>The content block a placed region covers, for a row its table row.</summary>
    private static OpenXmlElement? Find(AssembledDocument assembled, PlacedRegion region)
    {
        if (assembled.Document.MainDocumentPart?.Document?.Body is not { } body)
        {
            return null;
        }
        foreach (var control in body.Descendants<SdtElement>())
        {
            var tag = DocumentAssembly.TagOf(control);
            // Clause controls match on clause id and parent path only. The tag's version and the
            // template id play no part.
            if (region.Kind == "clause")
            {
                if (ClauseTag.Parse(tag)?.Id == region.ClauseId
                    && DocumentAssembly.ParentPath(control, assembled.Template) == region.Parent)
                {
                    return control;
                }
                continue;
            }
            // The template id must match too, so a control carrying the same path under another
            // template is skipped.
            if (RegionTag.Parse(tag) is not { } parsed || parsed.TemplateId != assembled.Template.Id
                || parsed.Path != region.Path)
            {
                continue;
            }
            // For a row, the nearest enclosing table row is returned. If the control sits in no
            // row, the result is null and the search stops there.
            return region.Kind == "row" ? control.Ancestors<TableRow>().FirstOrDefault() : control;
        }
        return null;
    }

    private static string Package(WordprocessingDocument source, IReadOnlyList<OpenXmlElement> blocks)
    {
        using var stream = new MemoryStream();
        // The package is disposed before the stream is rewound, so its parts are flushed into the
        // stream before it is reopened.
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var body = package.AddMainDocumentPart();
            // The blocks are cloned so the source document's tree is never reparented or changed.
            var copied = blocks.Select(block => block.CloneNode(true)).ToList();
            var sourceBody = source.MainDocumentPart!;
            // Style and numbering definitions come along whole — the formatting the blocks
            // point at, including linked character styles and the hyperlink style. Everything
            // the copied XML references by relationship id (hyperlink URLs, media, embedded
            // objects) comes along as well, under its original id so those references resolve.
            if (sourceBody.StyleDefinitionsPart?.Styles is { } styles)
            {
                body.AddNewPart<StyleDefinitionsPart>().Styles = (Styles)styles.CloneNode(true);
            }
            if (sourceBody.NumberingDefinitionsPart?.Numbering is { } numbering)
            {
                body.AddNewPart<NumberingDefinitionsPart>().Numbering = (Numbering)numbering.CloneNode(true);
            }
            // The copied roots are included along with their descendants, because a block element
            // itself can carry a relationship id.
            var referenced = copied
                .SelectMany(copy => new OpenXmlElement[] { copy }.Concat(copy.Descendants()))
                .SelectMany(node => node.GetAttributes())
                .Where(attribute => attribute.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                .Select(attribute => attribute.Value)
                .OfType<string>()
                .Distinct(StringComparer.Ordinal);
            foreach (var id in referenced)
            {
                // An id with no matching part yields a pair whose part is null, so the pattern
                // skips it.
                if (sourceBody.Parts.FirstOrDefault(part => part.RelationshipId == id).OpenXmlPart is { } copiedPart)
                {
                    body.AddPart(copiedPart, id);
                }
                // This is checked separately from parts, because a hyperlink id names a
                // relationship and has no part.
                if (sourceBody.HyperlinkRelationships.FirstOrDefault(relationship => relationship.Id == id) is { } link)
                {
                    body.AddHyperlinkRelationship(link.Uri, link.IsExternal, link.Id);
                }
            }
            // The document is attached last, once every part and relationship its ids point at
            // exists.
            body.Document = new Document(new Body(copied));
        }
        stream.Position = 0;
        // The saved package is reopened read-only, only to serialize it as flat OPC.
        using var flat = WordprocessingDocument.Open(stream, false, WordFile.Settings);
        return flat.ToFlatOpcString();
    }
}
