using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads a form's logic out of a Word file's macros. The questions the macros ask become the form's fields,
/// and the bookmarks they delete unless an answer matches become regions (<see cref="VbaPatterns"/>). A
/// question the macros ask that the document prints nowhere is not lost: it becomes a field of its own and
/// travels with the form as a note.
/// </summary>
public sealed class VbaTemplateImporter : ITemplateImporter
{
    public const string ImporterId = "macros";

    /// <summary>
    /// How many of the things the macros do are written on the import card. The full list is in the findings;
    /// a card is for the clerk.
    /// </summary>
    private const int MaxMacroNotes = 30;

    /// <summary>The hint of a field the macros asked for that the document prints nowhere.</summary>
    public const string PrintedNowhere =
        "Asked by the old form but printed nowhere.";

    public string Id => ImporterId;
    public string Label => "Word macros (VBA)";

    public bool CanImport(string fileName, ReadOnlySpan<byte> head) => WordFile.Is(fileName, head);

    /// <summary>
    /// A file without macros is left to the other importers. Otherwise the census judges the fields and the
    /// macros this importer reads, counting every bookmark the macros fill or decide as one rule it can read.
    /// </summary>
    public ImportAssessment Assess(Stream source, ImportContext context)
    {
        var census = MigrationCensus.Read(source);
        if (census.Macros.Status == VbaStatus.None)
        {
            // Nothing for this importer to read.
            return ImportAssessment.None with { Leaves = ["no macros"] };
        }
        // Bookmarks read both as a fill and as a condition count once, case ignored. Fills {Name,
        // Date} and Conditions {name, Extra} count 3.
        int readable = census.Reading.Fills.Keys
            .Concat(census.Reading.Conditions.Keys).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return census.Assess(
            MigrationCensus.Reads.Fields | MigrationCensus.Reads.Macros,
            bookmarksRead: readable);
    }

    public ImportResult Import(Stream source, ImportContext context)
    {
        // Everything below is derived from the document: the region bookmarks the macros delete, and the
        // questions the fill macros ask.
        using var buffer = new MemoryStream();
        // The package is opened for editing, so it works on a copy and never writes to the
        // caller's stream.
        source.CopyTo(buffer);

        var regions = new Dictionary<string, TemplateRegion>(StringComparer.Ordinal);
        var notes = new List<ImportNote>();
        VbaProject project;
        VbaReading reading;
        using (var document = WordprocessingDocument.Open(buffer, isEditable: true, WordFile.Settings))
        {
            var body = document.MainDocumentPart?.Document?.Body
                ?? throw new InvalidDataException("The Word file has no body.");

            project = VbaProject.Of(document);
            reading = VbaPatterns.Find(project);

            foreach (var (bookmark, when) in reading.Conditions)
            {
                // A bookmark whose condition was not read yields neither a region nor a note here.
                if (when is null)
                {
                    continue;
                }
                // Null means the bookmark is missing or covers no whole blocks; both cases end as
                // a rebuild note.
                var region = Region(body, bookmark);
                // The key is the id derived from the bookmark, so a later condition yielding the
                // same id replaces the earlier region.
                if (region is not null)
                {
                    // The bookmarked blocks become a region that is kept only when the condition holds.
                    regions[region] = new TemplateRegion
                    {
                        When = when,
                        Description =
                            $"From the macros: bookmark {bookmark} was deleted unless {VbaPatterns.Describe(when)}.",
                    };
                }
                else
                {
                    // The macros decide part of a sentence that covers no whole block: it has to be rebuilt.
                    notes.Add(new ImportNote
                    {
                        Kind = "condition",
                        Confidence = ImportConfidence.Rebuild,
                        Text = "1 sentence the macros change with an answer: turn it into a choice",
                        Excerpt = bookmark,
                    });
                }
            }

            // The region tags must be in the buffer's package before its bytes are taken below.
            document.MainDocumentPart.Document.Save();
        }

        byte[] docx = buffer.ToArray();

        var messages = new List<string>();
        var wordFindings = new List<ImportNote>();
        var fields = new List<TemplateField>();

        // The document's own fields come first, then the bookmarks the fill macros write into; a bookmark field
        // whose id is already known is not added twice.
        if (FieldsIn(docx))
        {
            // This runs only when the document has places of its own for fields.
            var word = new WordFieldImporter().Import(new MemoryStream(docx, writable: false), context);
            docx = word.Docx;
            messages.AddRange(word.Notes);
            // The word importer's findings are kept as received.
            wordFindings.AddRange(ImportFindings.Of(word));
            fields.AddRange(word.Form?.Fields ?? []);
        }
        var notedFromTheDocument = new List<string>();
        // Only bookmarks a fill macro writes into are made fields.
        var placed = BookmarkImporter.Import(
            new MemoryStream(docx, writable: false),
            context,
            name => reading.Fills.ContainsKey(name),
            dropKeptWhenMissing: true);
        docx = placed.Docx;
        messages.AddRange(placed.Notes);
        notedFromTheDocument.AddRange(placed.Notes);
        // Ids are compared exactly, so ids differing only in case both stay.
        fields.AddRange((placed.Form?.Fields ?? []).Where(
            field => fields.All(known => known.Id != field.Id)));

        // A field with no matching question passes through unchanged.
        fields = fields
            .Select(field => Typed(field, reading.Questions.GetValueOrDefault(field.Id)))
            .ToList();

        // The fields the macros' conditions read that nothing placed yet become fields of the options group.
        foreach (var id in reading.ConditionFields.Where(id => fields.All(field => field.Id != id)))
        {
            // A condition field the macros never asked about is not added.
            if (reading.Questions.GetValueOrDefault(id) is { } asked)
            {
                fields.Add(Typed(
                    new TemplateField { Id = id, Label = asked.Label, Group = "options" }, asked));
            }
        }

        // The questions that remain -- asked, but printed nowhere in the document -- still become fields, so
        // the filler is asked what the old form asked.
        var unplaced = reading.Questions.Values
            .Where(asked => fields.All(field => field.Id != asked.Id))
            .ToList();
        fields.AddRange(unplaced.Select(asked =>
            Typed(new TemplateField { Id = asked.Id, Label = asked.Label, Hint = PrintedNowhere }, asked)));
        if (unplaced.Count > 0)
        {
            // At most five labels are shown, and none when the macros are locked.
            notes.Add(new ImportNote
            {
                Kind = "question",
                Confidence = ImportConfidence.Check,
                Text = unplaced.Count == 1
                    ? "1 question the macros asked prints nowhere in the template yet: place it where it " +
                        "goes, or delete it"
                    : $"{unplaced.Count} questions the macros asked print nowhere in the template yet: " +
                        "place each where it goes, or delete it",
                Excerpt = project.IsLocked
                    ? null
                    : string.Join("; ", unplaced.Take(5).Select(asked => asked.Label)),
            });
        }

        // The status of the macros is stated first; excerpts of locked macros are not shown.
        List<ImportNote> assessed =
        [
            .. Status(project),
            .. notes,
            .. reading.Findings.Select(finding => project.IsLocked ? finding with { Excerpt = null } : finding),
        ];
        // Only what asks for a person's work (checks and rebuilds) is written on the card.
        var findings = assessed.Where(finding => finding.Confidence != ImportConfidence.Carried).ToList();
        // No template is returned when there are neither fields nor regions. The name falls back
        // to the template id when the file name has no stem.
        return new ImportResult
        {
            Docx = docx,
            Form = fields.Count == 0 && regions.Count == 0
                ? null
                : new Template
                {
                    Id = context.TemplateId,
                    Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } stem
                        ? stem : context.TemplateId,
                    Version = 0,
                    Fields = fields,
                    Regions = regions,
                },
            Notes =
                [
                    .. messages,
                    .. findings.Take(MaxMacroNotes).Select(finding =>
                        finding.Where is null ? finding.Text : $"{finding.Where}: {finding.Text}"),
                    // A count is not evidence, so it is a plain note rather than an ImportNote.
                    .. findings.Count > MaxMacroNotes
                        ? [$"and {findings.Count - MaxMacroNotes} more things the macros do; " +
                            "Details for IT lists every one"]
                        : Array.Empty<string>(),
                ],
            Findings =
                [
                    .. assessed,
                    .. wordFindings,
                    // Each note the bookmark importer made becomes a check of its own.
                    .. notedFromTheDocument.Select(note => new ImportNote
                    {
                        Kind = "place",
                        Confidence = ImportConfidence.Check,
                        Text = note,
                    }),
                ],
        };
    }

    private static bool FieldsIn(byte[] docx)
    {
        using var document = WordprocessingDocument.Open(
            new MemoryStream(docx, writable: false), isEditable: false, WordFile.Settings);
        return WordFieldImporter.HasPlaces(document);
    }

    /// <summary>The state the macros are in, as a note.</summary>
    private static IEnumerable<ImportNote> Status(VbaProject project)
    {
        // Any other status adds no note. The None note is carried, so it reaches the findings but
        // never the card.
        switch (project.Status)
        {
            case VbaStatus.None:
                yield return new ImportNote
                {
                    Kind = "other",
                    Confidence = ImportConfidence.Carried,
                    Text = "the file has no macros",
                };
                break;
            case VbaStatus.Locked:
                yield return new ImportNote
                {
                    Kind = "unreadable",
                    Confidence = ImportConfidence.Check,
                    Text = "the macros are locked with a password: what they do is read below, and their " +
                        "source is not shown unless your firm's policy allows it",
                };
                break;
            case VbaStatus.NoSource:
                yield return new ImportNote
                {
                    Kind = "unreadable",
                    Confidence = ImportConfidence.Rebuild,
                    Text = "the macros hold no source (removed, or saved by a tool other than Word): " +
                        "a person reads what they did, and Create never decompiles them",
                };
                break;
            case VbaStatus.Unreadable:
                yield return new ImportNote
                {
                    Kind = "unreadable",
                    Confidence = ImportConfidence.Rebuild,
                    Text = "the macros could not be read (" + project.Problem + "): a person reads what they did",
                };
                break;
        }
    }

    /// <summary>
    /// The field with what the macros said about it: its own label, what it may be typed as, and the macro's
    /// answer as its default. A hint is kept as the field's hint (<see cref="TemplateField.Hint"/>).
    /// </summary>
    private static TemplateField Typed(TemplateField field, VbaQuestion? asked)
    {
        var typed = TypedOnly(field, asked);

        // What the form already holds is not erased. The macro's answer becomes the default of a text field,
        // and of a choice only when it maps onto one of the options' codes.
        var literal = asked?.Default;
        // A macro's answer never replaces a default the field already has. For a choice, the
        // answer is used only when its code matches an option's code. Any other type gets no
        // default from it.
        string? defaultCode = literal is not null && typed.Default is null
            ? typed.Type switch
            {
                "text" => literal,
                "enum" when typed.Options.FirstOrDefault(option =>
                    option.Code == VbaPatterns.CodeOf(literal)) is { } option => option.Code,
                _ => null,
            }
            : null;
        // The field's hint and label are passed through, so only the default changes.
        return defaultCode is null ? typed : Copy(typed, typed.Type, typed.Options, typed.Hint, @default: defaultCode);
    }

    /// <summary>The field shaped to what the macros asked of it, with the author's own hints kept untouched.</summary>
    private static TemplateField TypedOnly(TemplateField field, VbaQuestion? asked)
    {
        // A label read off an InputBox's prompt is the form's own text ("Please enter your ORS number:") and
        // beats the name the author gave the cell; one that only named the cell is not the author's label and
        // does not.
        if (asked?.LabelFromForm == true)
        {
            field = Copy(field, field.Type, field.Options, field.Hint, label: asked.Label);
        }

        // A plain text question only adds its hint, and only where the field has none.
        if (asked is null || asked.Type == "text")
        {
            if (asked?.Hint is { } hint && field.Hint is null)
            {
                field = Copy(field, field.Type, field.Options, hint: hint);
            }
            return field;
        }

        // Codes come from the macro's options, and a later option whose code repeats an earlier
        // one is dropped. For any type but a choice, the field's own options are cleared.
        var options = asked.Type == "enum"
            ? asked.Options
                .Select(option => new TemplateEnumOption { Code = VbaPatterns.CodeOf(option), Label = option })
                .DistinctBy(option => option.Code)
                .ToList()
            : [];
        // The author's hint wins over the macro's.
        return Copy(field, asked.Type, options, field.Hint ?? asked.Hint);
    }

    /// <summary>Every value passed explicitly.</summary>
    private static TemplateField Copy(TemplateField field, string type,
        IReadOnlyList<TemplateEnumOption> options, string? hint, string? label = null, string? @default = null)
        => new()
        {
            Id = field.Id,
            Label = label ?? field.Label,
            Type = type,
            Group = field.Group,
            Required = field.Required,
            MustAnswer = field.MustAnswer,
            Advanced = field.Advanced,
            Default = @default ?? (type == "bool" && field.Default is not ("Yes" or "No") ? null : field.Default),
            Hint = hint,
            Options = options,
        };

    /// <summary>
    /// Wraps the whole blocks a bookmark covers in a region tag and returns the region's id, or null when the
    /// bookmark is missing or does not cover whole blocks.
    /// </summary>
    private static string? Region(Body body, string bookmark)
    {
        // The name is matched ignoring case and the first match wins; the end is found by the
        // start's id, not by name.
        var start = body.Descendants<BookmarkStart>()
            .FirstOrDefault(found => string.Equals(found.Name?.Value, bookmark, StringComparison.OrdinalIgnoreCase));
        var bookmarkId = start?.Id?.Value;
        if (bookmarkId is null)
        {
            return null;
        }
        var end = body.Descendants<BookmarkEnd>().FirstOrDefault(found => found.Id?.Value == bookmarkId);

        // The whole paragraphs and tables the bookmark covers, inclusive; a range that does not cover whole
        // blocks is not one region.
        List<OpenXmlElement>? blocks;
        // The new tag's id is one more than the largest SdtId in the body, or 1 when there is
        // none, so each region made in the loop gets a fresh id.
        if (end is not null && (blocks = Blocks(body, start!, end)) is { Count: > 0 } covered)
        {
            // A block-level structured document tag wraps what the bookmark wrapped, and the bookmark leaves.
            var identity = body.Descendants<SdtId>().Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            var content = new SdtContentBlock();
            covered[0].InsertBeforeSelf(new SdtBlock(
                new SdtProperties(
                    new SdtAlias { Val = BookmarkImporter.LabelFrom(bookmark) },
                    new Tag { Val = "region:" + bookmark },
                    new SdtId { Val = identity }),
                content));
            // The bookmark markers go before the blocks move, and the region tag takes their
            // place. The start may lie inside covered[0], so it is removed from there.
            start!.Remove();
            end!.Remove();
            foreach (var element in covered)
            {
                element.Remove();
                content.Append(element);
            }
        }
        else
        {
            return null;
        }
        return PreparedRegions.IdFrom(bookmark);
    }

    /// <summary>The inclusive run of block-level elements a start/end pair delimits, or null for a range that is not one.</summary>
    private static List<OpenXmlElement>? Blocks(Body body, BookmarkStart start, BookmarkEnd end)
    {
        // The range may open on a bookmark that sits directly in the body, in which case the block
        // after it is first. It may also open inside a top-level paragraph with no text before it,
        // in which case that paragraph is first. Anything else, including a start inside a table
        // cell, is not a whole-block range.
        OpenXmlElement? first = start.Parent is Body
            ? start.NextSibling()
            : start.Parent is Paragraph lead && lead.Parent == body && NothingBefore(start)
                ? lead
                : null;
        if (first is not (Paragraph or Table))
        {
            return null;
        }

        // The range may close in one of three ways. The bookmark end can sit in the body, so the
        // block before it is last. It can sit at the end of a top-level paragraph with no text
        // after it, so that paragraph is last. Or it can sit at the very start of a later
        // paragraph, so the block before that paragraph is last. The check against first keeps the
        // third case from ending before the range begins.
        OpenXmlElement? last = end.Parent is Body
            ? end.PreviousSibling()
            : end.Parent is Paragraph lag && lag.Parent == body && NothingAfter(end)
                ? lag
                : end.Parent is Paragraph { Parent: Body } tail && NothingBefore(end) && tail != first
                    ? tail.PreviousSibling()
                    : null;
        if (last is null)
        {
            return null;
        }

        var covered = new List<OpenXmlElement>();
        // Only paragraphs, tables and bookmark markers may lie between first and last; any other
        // block, such as a section's properties, rejects the range. If last is never reached
        // walking forward, as when it precedes first, the result is null.
        for (var element = first; element is not null; element = element.NextSibling())
        {
            if (element is not (Paragraph or Table or BookmarkStart or BookmarkEnd))
            {
                return null;
            }
            if (element is Paragraph or Table)
            {
                covered.Add(element);
            }
            if (ReferenceEquals(element, last))
            {
                return covered;
            }
        }
        return null;
    }

    /// <summary>
    /// Properties, bookmark markers and elements with no text do not count, so a bookmark placed
    /// after an empty run still claims the whole paragraph.
    /// </summary>
    private static bool NothingBefore(OpenXmlElement mark)
        => mark.ElementsBefore().All(element => element is ParagraphProperties or BookmarkStart or BookmarkEnd
            || element.InnerText.Length == 0);

    private static bool NothingAfter(OpenXmlElement mark)
        => mark.ElementsAfter().All(element => element is BookmarkStart or BookmarkEnd || element.InnerText.Length == 0);
}
