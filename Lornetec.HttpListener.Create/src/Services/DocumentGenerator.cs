/*
 * Fills a Word template's content controls with answers and stamps the result so it can be
 * recognised and decoded later. Render and Generate both start from AssembledDocument.Open, which
 * yields the filled package and its slots. Generate then removes SharePoint metadata parts and
 * builds a record of kept answers, regions, anchors and clauses. It writes that record as XML in
 * two places, as chunked custom properties (WriteStamp) and as a custom XML part (WritePart), and
 * then saves. LinesFor, SentenceCase and Fill turn one answer into the text of one control.
 * WithFiledCopy works later on finished bytes and adds the filing properties without touching the
 * other stamps.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Office2010.Word;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Checked_ = DocumentFormat.OpenXml.Office2010.Word.Checked;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Turns a template and a completed answer set into a Word document.
/// </summary>
public static partial class DocumentGenerator
{
    /// <summary>
    /// The header-and-footer report value for a document with no header or footer part
    /// holding a slot.
    /// </summary>
    public const string NoHeaderSlots = "none";

    /// <summary>
    /// The relationship type Word uses for the template a document is attached to.
    /// </summary>
    private const string AttachedTemplateRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/attachedTemplate";

    /// <summary>
    /// Refuses a template whose Word document has no body.
    /// </summary>
    [DoesNotReturn]
    internal static void RefuseBodiless(Template template)
    {
        // Marked DoesNotReturn, so a caller's null-state analysis treats the call as ending that
        // path. The message names the template's id and version.
        throw new InvalidOperationException(
            $"The Word template of '{template.Id}' version {template.Version} has no body."
        );
    }

    /// <summary>
    /// Fills a copy of the template's Word document and returns the filled text.
    ///
    /// Nothing is written to disk: the template's file is read, never touched.
    /// </summary>
    public static IReadOnlyList<RenderedSlot> Render(
        Template template,
        IReadOnlyDictionary<string, string> answers,
        LogicSources? sources = null
    )
    {
        // The assembled document is disposed on return. Only the slot list, already built, is
        // handed back, so no package stays open.
        using var built = AssembledDocument.Open(template, answers, sources ?? LogicSources.None);
        return built.Slots;
    }

    /// <summary>
    /// Fills a copy of the template's Word document and returns the document bytes
    /// together with the filled text.
    /// </summary>
    public static GeneratedDocument Generate(
        Template template,
        IReadOnlyDictionary<string, string> answers,
        string docId,
        DateTimeOffset createdOn,
        string? matterId = null,
        string? libraryId = null,
        LogicSources? sources = null,
        string? firmId = null,
        IReadOnlyDictionary<string, AnswerOrigin>? origins = null,
        string kept = "all",
        string? attachTemplate = null
    )
    {
        // Every step below edits this one open package. built.Save() near the end captures those
        // edits, so they must all be finished before then.
        using var built = AssembledDocument.Open(template, answers, sources ?? LogicSources.None);
        var document = built.Document;
        var slots = built.Slots;

        string? partXml = null;

        // SharePoint metadata parts are removed before anything is stamped. The saved bytes also
        // pass through SharePointMetadata.WithoutTrash at the end.
        SharePointMetadata.RemoveParts(document);

        var laid = built.Assembly;

        // There is no region record at all when neither the assembly nor the template has a
        // region. Otherwise each distinct region path maps to an empty string. DistinctBy keeps
        // ToDictionary from failing on a repeated path: regions at a, b, a give keys a and b.
        var regionRecord =
            laid.Regions.Count == 0 && template.Regions.Count == 0
                ? null
                : laid
                    .Regions.DistinctBy(region => region.Path)
                    .ToDictionary(region => region.Path, _ => string.Empty);

        // A null result means no answers are kept, and then no part XML is made. In that case the
        // stamp gets no part chunks and WritePart only removes old parts.
        var keptAnswers = AnswersKept.Keep(
            kept,
            built.Template,
            slots.Select(slot => slot.FieldId),
            PartAnswers.Typed(built.Template, built.Answers, origins),
            sources?.Library
        );

        // The default kept value "all" is stored as null, so only a narrower setting appears in
        // the part. Empty anchor and clause maps are likewise left out as null.
        partXml =
            keptAnswers == null
                ? null
                : DocumentPart.ToXml(
                    new DocumentPartContent
                    {
                        DocId = docId,
                        TemplateId = template.Id,
                        TemplateVersion = template.Version,
                        LibraryId = libraryId,
                        FirmId = firmId,
                        MatterId = matterId,
                        Answers = keptAnswers,
                        Kept = kept == "all" ? null : kept,
                        Filled = slots.ToDictionary(slot => slot.SlotId, slot => slot.Text),
                        Regions = regionRecord,
                        RegionsMade =
                            regionRecord == null
                                ? null
                                : RegionText.Made(
                                    document,
                                    template.Id,
                                    regionRecord.Keys
                                ),
                        Anchors =
                            laid.Anchors.Count == 0
                                ? null
                                : laid.Anchors.ToDictionary(pair => pair.Key, pair => pair.Value),
                        Clauses = laid.Clauses.Count == 0 ? null : laid.Clauses.ToDictionary(),
                    }
                );

        // Computed before the stamp, because WriteStamp records it and the result returns the same
        // value.
        var headerSlots = HeaderSlotsOf(document);

        // The stamp and the part take the same partXml, so the chunked properties and the custom
        // XML part carry the same record.
        WriteStamp(document, template, docId, createdOn, libraryId, partXml, headerSlots);

        WritePart(document, partXml);

        // Attach builds an absolute URI from the given path, so only an absolute path or URI works
        // here.
        if (attachTemplate != null)
        {
            Attach(document, attachTemplate);
        }

        // The main document is saved before built.Save() serializes the package, so the edits to
        // its element tree are included.
        document.MainDocumentPart!.Document!.Save();

        return new GeneratedDocument
        {
            Docx = SharePointMetadata.WithoutTrash(built.Save()),
            Slots = slots,
            DocumentPartXml = partXml,
            Assembly = laid,
            HeaderSlots = headerSlots,
        };
    }

    /// <summary>
    /// Which header and footer places of a document hold a content control — the
    /// <see cref="Stamp.HeaderSlots"/> report: a comma-joined, ordinally sorted set of
    /// <c>header</c> or <c>footer</c> entries with the variant <c>FirstPage</c>,
    /// <c>EvenPages</c> or <c>Primary</c>, or <see cref="NoHeaderSlots"/> when none does.
    /// <para>
    /// Only parts referenced by the section properties of the main document are looked at.
    /// </para>
    /// </summary>
    internal static string HeaderSlotsOf(WordprocessingDocument document)
    {
        // The references of every section are walked, so a document with several sections reports
        // their union. The ordinal sorted set removes duplicates. For example, a first-page header
        // and a default footer that both hold a control give "footer:Primary,header:FirstPage".
        var main = document.MainDocumentPart!;

        var slots = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var sections in main.Document!.Descendants<SectionProperties>())
        {
            foreach (
                var reference in sections.Elements<HeaderFooterReferenceType>().ToArray()
            )
            {
                // A reference is skipped when it has no relationship id, when that id resolves to
                // no root element, or when the part holds no content control.
                var id = reference.Id?.Value;

                if (id == null)
                {
                    continue;
                }

                if (main.GetPartById(id)?.RootElement is not { } part)
                {
                    continue;
                }

                if (!part.Descendants<SdtElement>().Any())
                {
                    continue;
                }

                // A HeaderReference counts as a header; any other reference found here counts as a
                // footer.
                var place = reference is HeaderReference ? "header" : "footer";

                // Only First and Even get their own names. A Default type and a missing type both
                // report as Primary.
                var variant =
                    reference.Type?.Value == HeaderFooterValues.First ? "FirstPage"
                    : reference.Type?.Value == HeaderFooterValues.Even ? "EvenPages"
                    : "Primary";

                slots.Add($"{place}:{variant}");
            }
        }

        // An empty set gives NoHeaderSlots rather than an empty string, so the stamp always holds
        // a readable value.
        return slots.Count == 0 ? NoHeaderSlots : string.Join(",", slots);
    }

    private static void Attach(WordprocessingDocument document, string path)
    {
        // The attached template is recorded in settings, so a settings part and a settings root
        // are created when the document lacks them.
        var settings =
            document.MainDocumentPart!.DocumentSettingsPart
            ?? document.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

        settings.Settings ??= new DocumentFormat.OpenXml.Wordprocessing.Settings();

        // An existing attachment is removed together with its external relationship, so no link to
        // the earlier template stays in the package.
        var existing = settings.Settings.GetFirstChild<AttachedTemplate>();

        if (existing != null)
        {
            var old = existing.Id?.Value;

            if (old != null)
            {
                var link = settings.ExternalRelationships.FirstOrDefault(link => link.Id == old);

                if (link != null)
                {
                    settings.DeleteExternalRelationship(link);
                }
            }

            existing.Remove();
        }

        // new Uri with UriKind.Absolute throws UriFormatException for a relative path.
        var relationship = settings.AddExternalRelationship(
            AttachedTemplateRelationship,
            new Uri(path, UriKind.Absolute)
        );

        // AddChild places the element at its schema position among the settings. throwOnError
        // makes the call fail rather than quietly skip the element.
        settings.Settings.AddChild(new AttachedTemplate { Id = relationship.Id }, throwOnError: true);

        settings.Settings.Save();
    }

    /// <summary>
    /// The lines an answer fills its slot with: the answer printed for its field's type,
    /// one entry per line, with characters XML cannot carry dropped.
    /// <para>
    /// The label — not the code — is what a document carries.
    /// </para>
    /// </summary>
    internal static IReadOnlyList<string> LinesFor(TemplateField? field, string answer)
    {
        // A null answer is treated as empty.
        var value = answer ?? string.Empty;

        if (field?.Type == "enum")
        {
            // An empty enum answer, or one equal to NoHeaderSlots, fills the slot with one empty
            // line. Any other code is replaced by its option's label. A code that no option has is
            // printed as it stands.
            if (value is "" or NoHeaderSlots)
            {
                return [string.Empty];
            }

            value =
                field.Options.FirstOrDefault(candidate => candidate.Code == value)?.Label
                ?? value;
        }
        else if (field?.Type == "list")
        {
            value = ListAnswers.Inline(field, value, null, null)!;
        }
        else if (field?.Type == "clauses")
        {
            // Labels, not codes.
            var chosen = ListAnswers.Chosen(value);

            // The chosen codes print as their labels, in option order rather than the order
            // chosen, joined by ", ". Chosen codes that match no option are left out.
            value = string.Join(
                ", ",
                field.Options.Where(option => chosen.Contains(option.Code)).Select(option => option.Label)
            );
        }
        else if (field?.Type == "money")
        {
            // A value that Money.Read cannot parse is left as typed. Whether the typed answer
            // contained a decimal point is passed on to Printed.
            if (Calculations.Money.Read(value) is { } parsed)
            {
                value = parsed.Printed(value.Contains('.', StringComparison.Ordinal));
            }
        }

        var bits = new List<string>();

        // Each line becomes one entry after the XML-invalid characters are dropped. "\r\n" is
        // listed first so it splits as a single break. For example, "a\r\nb" gives ["a","b"],
        // while "a\n\nb" gives ["a","","b"].
        bits.AddRange(value.Split(LineBreaks, StringSplitOptions.None).Select(Printable));

        return [.. bits];
    }

    /// <summary>
    /// The vertical tab also counts as a line break, besides the three newline forms.
    /// </summary>
    private static readonly string[] LineBreaks =
    [
        "\r\n",
        "\n",
        "\r",
        "\u000B",
    ];

    /// <summary>
    /// Lower case at the start becomes upper — nothing else.
    /// </summary>
    internal static IReadOnlyList<string> SentenceCase(IReadOnlyList<string> lines)
    {
        // The input comes back unchanged when there is nothing to change: no lines, an empty first
        // line, or a first character that is not lower case. For example, ["yes","no"] becomes
        // ["Yes","no"].
        if (lines.Count == 0 || lines[0].Length == 0 || !char.IsLower(lines[0][0]))
        {
            return lines;
        }

        var cased = new List<string> { char.ToUpperInvariant(lines[0][0]) + lines[0][1..] };

        cased.AddRange(lines.Skip(1));

        return [.. cased];
    }

    private static string Printable(string line)
    {
        var chars = new StringBuilder(line.Length);

        for (var i = 0; i < line.Length; i++)
        {
            if (XmlConvert.IsXmlChar(line[i]))
            {
                chars.Append(line[i]);
            }
            else if (i + 1 < line.Length && XmlConvert.IsXmlSurrogatePair(line[i + 1], line[i]))
            {
                chars.Append(line, i, 2);
                i++;
            }
        }

        return chars.ToString();
    }

    /// <summary>
    /// Fills one control with the given lines and sheds the greyed-out example text the
    /// placeholder showed.
    /// </summary>
    internal static void Fill(SdtElement sdt, IReadOnlyList<string> lines)
    {
        // Removing ShowingPlaceholder makes the content count as a real value rather than
        // placeholder text.
        sdt.SdtProperties?.GetFirstChild<ShowingPlaceholder>()?.Remove();

        // A check box control gets its glyph and check state from the answer.
        if (sdt.SdtProperties?.GetFirstChild<SdtContentCheckBox>() is { } checkBox)
        {
            // A check box is written as one line holding its glyph. Every run in the content then
            // gets the glyph's font in all four font slots.
            WriteLines(sdt, [CheckBox(checkBox, lines, out var font)]);

            var descendants = sdt.Elements()
                .First(element => element.LocalName == "sdtContent")
                .Descendants<Run>();

            foreach (var run in descendants)
            {
                (run.RunProperties ??= new RunProperties()).RunFonts = new RunFonts
                {
                    Ascii = font,
                    HighAnsi = font,
                    EastAsia = font,
                    ComplexScript = font,
                };
            }

            return;
        }

        WriteLines(sdt, lines);
    }

    private static string CheckBox(SdtContentCheckBox checkBox, IReadOnlyList<string> lines, out string font)
    {
        // The answer counts as checked only when its lines, joined with spaces and trimmed, equal
        // "Yes" ignoring case. So "yes " is checked, while "Y" and "No" are not. A missing checked
        // element is prepended before its value is set.
        var on = string.Join(" ", lines).Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase);

        (checkBox.GetFirstChild<Checked_>() ?? checkBox.PrependChild(new Checked_())).Val = on
            ? OnOffValues.One
            : OnOffValues.Zero;

        // The glyph's own font.
        var value = (on ? (CheckBoxSymbolType?)checkBox.CheckedState : checkBox.UncheckedState)?.Val?.Value;

        // The font of the state in use is taken, with a fixed font name when that state or its
        // font is absent.
        font = (on ? (CheckBoxSymbolType?)checkBox.CheckedState : checkBox.UncheckedState)?.Font?.Value ?? "MS Gothic";

        // The state's value is read as a hexadecimal code point and turned into its character. A
        // missing or unparseable value falls back to a fixed checked-box or empty-box character.
        return int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var codepoint)
            ? char.ConvertFromUtf32(codepoint)
            : on
                ? "☒"
                : "☐";
    }

    private static void WriteLines(SdtElement sdt, IReadOnlyList<string> lines)
    {
        // A plain-text control is switched to multi-line when more than one line is written, so
        // that it accepts the breaks.
        var text = sdt.SdtProperties?.GetFirstChild<SdtContentText>();

        if (text != null && lines.Count > 1)
        {
            text.MultiLine = true;
        }

        // The method throws when the control has no content element.
        var content =
            sdt.Elements().FirstOrDefault(element => element.LocalName == "sdtContent")
            ?? throw new InvalidOperationException("A region has no content.");

        // Breaks rather than paragraphs: a break is how Word writes a new line within a paragraph.
        var runProperties = content.Descendants<Run>().FirstOrDefault()?.RunProperties
            ?.CloneNode(true);

        // The first existing run's properties were cloned above, before the old runs are removed,
        // so the new text keeps the control's formatting.
        var run = new Run();

        if (runProperties != null)
        {
            run.Append(runProperties);
        }

        // Lines are separated by breaks, and each tab inside a line becomes a tab element. Empty
        // pieces get no text. For example, ["a\tb","c"] gives text a, tab, text b, break, text c.
        // Preserve keeps leading and trailing spaces.
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                run.Append(new Break());
            }

            var pieces = lines[i].Split('\t');

            for (var j = 0; j < pieces.Length; j++)
            {
                if (j > 0)
                {
                    run.Append(new TabChar());
                }

                if (pieces[j].Length > 0)
                {
                    run.Append(new Text(pieces[j]) { Space = SpaceProcessingModeValues.Preserve });
                }
            }
        }

        // With a paragraph, its runs are replaced while its properties stay, and any further
        // paragraphs are removed so that all lines sit in the first one. Without a paragraph, the
        // content's children are replaced by the single run.
        var paragraph = content.GetFirstChild<Paragraph>();

        if (paragraph != null)
        {
            foreach (var old in paragraph.Elements<Run>().ToList())
            {
                old.Remove();
            }

            paragraph.Append(run);

            foreach (var extra in content.Elements<Paragraph>().Skip(1).ToList())
            {
                extra.Remove();
            }
        }
        else
        {
            content.RemoveAllChildren();
            content.Append(run);
        }
    }

    private static void WriteStamp(
        WordprocessingDocument document,
        Template template,
        string docId,
        DateTimeOffset createdOn,
        string? libraryId,
        string? partXml,
        string? headerSlots
    )
    {
        // The custom properties part and its root are created when the document has none.
        var part = document.CustomFilePropertiesPart ?? document.AddCustomFilePropertiesPart();

        var properties = part.Properties ??= new DocumentFormat.OpenXml.CustomProperties.Properties();

        // Every property with the WellaNor prefix is removed first, so a re-stamped document keeps
        // no stale values, such as part chunks beyond the new chunk count.
        foreach (
            var property in properties
                .Elements<CustomDocumentProperty>()
                .Where(property =>
                    property.Name?.Value?.StartsWith("WellaNor", StringComparison.Ordinal)
                    == true
                )
                .ToList()
        )
        {
            property.Remove();
        }

        // The names match the Stamp constants. The date uses the round-trip "O" format in the
        // invariant culture.
        var pairs = new List<(string Name, string? Value)>
        {
            ("WellaNorDocId", docId),
            ("WellaNorTemplateId", template.Id),
            ("WellaNorTemplateVersion", template.Version.ToString(CultureInfo.InvariantCulture)),
            ("WellaNorCreatedAt", createdOn.ToString("O", CultureInfo.InvariantCulture)),
            ("WellaNorHeaderSlots", headerSlots),
        };

        if (libraryId != null)
        {
            pairs.Add(("WellaNorLibraryId", libraryId));
        }

        // WellaNorPartChunks holds the number of chunks, and WellaNorPart0, WellaNorPart1 and so
        // on hold the pieces in order. For example, three chunks give a count of "3" and the names
        // WellaNorPart0 to WellaNorPart2.
        if (partXml != null)
        {
            var chunks = DocumentPart.ToChunks(partXml);

            pairs.Add(("WellaNorPartChunks", chunks.Count.ToString(CultureInfo.InvariantCulture)));

            pairs.AddRange(
                chunks.Select(
                    (chunk, i) => ($"WellaNorPart{i.ToString(CultureInfo.InvariantCulture)}", (string?)chunk)
                )
            );
        }

        // New ids continue after the largest id already present and never go below 2. For example,
        // no properties give 2, and existing ids 2, 3 and 7 give 8.
        var nextId = Math.Max(
            2,
            properties
                .Elements<CustomDocumentProperty>()
                .Select(property => property.PropertyId?.Value ?? 0)
                .DefaultIfEmpty(0)
                .Max()
            + 1
        );

        foreach (var (name, value) in pairs)
        {
            // Each value is stored as an LPWSTR string, with the same format id on every property.
            properties.Append(
                new CustomDocumentProperty(new VTLPWSTR(value!))
                {
                    FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}",
                    PropertyId = nextId++,
                    Name = name,
                }
            );
        }

        properties.Save();
    }

    /// <summary>
    /// A copy of the document stamped with where it was filed: its locator and, when
    /// given, its connection.
    /// </summary>
    public static byte[] WithFiledCopy(byte[] docx, string locator, string? connection)
    {
        // The bytes are copied into a growable stream, so the input array is left unchanged while
        // the package is edited.
        using var buffer = new MemoryStream();

        buffer.Write(docx);

        // The inner using disposes the document before ToArray, and disposing writes the edited
        // parts back into the buffer.
        using (var document = WordprocessingDocument.Open(buffer, true))
        {
            var part = document.CustomFilePropertiesPart ?? document.AddCustomFilePropertiesPart();

            var properties = part.Properties ??= new DocumentFormat.OpenXml.CustomProperties.Properties();

            // Old filing properties are removed first, so a null connection also clears a
            // connection left from an earlier filing.
            foreach (
                var property in (
                    from property in properties.Elements<CustomDocumentProperty>()
                    let name = property.Name?.Value
                    where name == "WellaNorFiledLocator" || name == "WellaNorFiledConnection"
                    select property
                ).ToList()
            )
            {
                property.Remove();
            }

            // Appended as the largest ids in the part so none can collide with the
            // template's own custom properties.
            var nextId = Math.Max(
                2,
                properties
                    .Elements<CustomDocumentProperty>()
                    .Select(property => property.PropertyId?.Value ?? 0)
                    .DefaultIfEmpty(0)
                    .Max()
                + 1
            );

            foreach (var (name, value) in new[]
            {
                ("WellaNorFiledLocator", locator),
                ("WellaNorFiledConnection", connection),
            })
            {
                // A null value is skipped, so the connection property exists only when one is
                // given.
                if (value != null)
                {
                    properties.Append(
                        new CustomDocumentProperty(new VTLPWSTR(value))
                        {
                            FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}",
                            PropertyId = nextId++,
                            Name = name,
                        }
                    );
                }
            }

            properties.Save();
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Writes the document's decodable part, replacing any such part it already carries.
    /// </summary>
    private static void WritePart(WordprocessingDocument document, string? xml)
    {
        var main = document.MainDocumentPart!;

        // Any decodable part the document already carries is removed.
        foreach (var part in main.CustomXmlParts.ToList())
        {
            string existing;

            using (var reader = new StreamReader(part.GetStream()))
            {
                existing = reader.ReadToEnd();
            }

            // Only custom XML parts that DocumentPart.Parse recognises are deleted; other custom
            // XML parts stay. Each stream is read fully and closed before its part is deleted.
            if (DocumentPart.Parse(existing) != null)
            {
                main.DeletePart(part);
            }
        }

        // The old part has already been removed by this point, so a document without kept answers
        // carries no part.
        if (xml == null)
        {
            return;
        }

        var custom = main.AddCustomXmlPart(CustomXmlPartType.CustomXml);

        // FileMode.Create starts the new part's stream empty, and disposing the writer flushes the
        // XML into it.
        using var writer = new StreamWriter(custom.GetStream(FileMode.Create));

        writer.Write(xml);
    }
}
