using System.Text.RegularExpressions;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;

using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Content;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Imports a blank PDF form: each of its AcroForm fields becomes a question of the template its draft is made of, in
/// the page it sits on and in reading order, and the words of the form (everything that isn't one of those fields'
/// boxes or check boxes) are laid down as the text of the paragraphs holding them, with each boxable field's box where
/// it stood.
/// </summary>
public sealed class PdfFormImporter : ITemplateImporter
{
    public const string ImporterId = "pdfForm";

    public string Id => ImporterId;
    public string Label => "PDF form";

    /// <summary>
    /// A PDF starts with "%PDF", so a head shorter than four bytes can't be one.
    /// </summary>
    public bool CanImport(string fileName, ReadOnlySpan<byte> head) => head.Length >= 4
        && head[0] == (byte)'%' && head[1] == (byte)'P' && head[2] == (byte)'D' && head[3] == (byte)'F';

    public ImportAssessment Assess(Stream source, ImportContext context)
    {
        var (fields, pages) = Read(source);
        return new ImportAssessment
        {
            Score = fields.Count == 0 || pages == 0 ? 0 : 1,
            Places = fields.Count,
            Reads = [MigrationCensus.Count(fields.Count, "form field", "form fields")],
        };
    }

    public ImportResult Import(Stream source, ImportContext context)
    {
        using var copy = new MemoryStream();
        source.CopyTo(copy);

        using var pdf = Open(copy.ToArray());
        var fields = Fields(pdf);
        if (fields.Count == 0)
            throw new InvalidDataException("the PDF has no form fields to make questions of");

        var pages = pdf.GetPages().ToList();
        // Pages with no words at all mean the PDF is only pictures, so there is no wording to lay
        // around the fields.
        if (pages.All(page => !page.GetWords().Any()))
            throw new InvalidDataException("the PDF has no text, only a picture of the page (it was scanned), so " +
                                           "there is no wording to carry");

        using var document = new MemoryStream();
        using (var docx = WordprocessingDocument.Create(document, WordprocessingDocumentType.Document))
        {
            var body = new Body();
            // The control id counts across all pages, so controls sharing a tag still get distinct
            // ids.
            var sdtId = 1;
            foreach (var page in pages)
            {
                // Page numbers start at 1, so a page break goes before every page but the first.
                if (page.Number > 1)
                    body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));

                foreach (var row in Lines(page, fields.Where(field => field.Page == page.Number).ToList()))
                {
                    var paragraph = new Paragraph();
                    foreach (var piece in row)
                    {
                        if (piece is FormField field)
                            paragraph.Append(new SdtRun(
                                new SdtProperties(new SdtAlias { Val = field.Label }, new Tag { Val = field.Id },
                                    new SdtId { Val = sdtId++ }, new SdtContentText()),
                                new SdtContentRun(new Run(new Text($"[{field.Label}]") { Space = SpaceProcessingModeValues.Preserve }))));
                        else if (piece is string text)
                            paragraph.Append(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
                        else
                            throw new InvalidOperationException();
                    }

                    body.Append(paragraph);
                }
            }

            docx.AddMainDocumentPart().Document = new Document(body);
        }

        // Two fields can yield the same name, and only the first becomes a question. Every one of
        // their boxes still gets a control tagged with that name. Options whose codes coincide
        // likewise keep only the first.
        var questions = fields.DistinctBy(field => field.Id).Select(field => new TemplateField
        {
            Id = field.Id,
            Label = field.Label,
            Type = field.Type,
            Options = field.Options.Select(option => new TemplateEnumOption
            {
                Code = VbaPatterns.CodeOf(option),
                Label = option,
            }).DistinctBy(option => option.Code).ToList(),
        }).ToList();

        List<ImportNote> findings =
        [
            new ImportNote
            {
                Kind = "question", Confidence = ImportConfidence.Carried,
                Text = questions.Count == 1
                    ? "Carried 1 form field as a question"
                    : $"Carried {questions.Count} form fields as questions",
            },
            new ImportNote
            {
                Kind = "other", Confidence = ImportConfidence.Check,
                Text = "The form's boxes and columns weren't carried: check the draft against the PDF",
            },
        ];

        var template = new Template
        {
            Id = context.TemplateId,
            Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } file ? file : context.TemplateId,
            Version = 0,
            Fields = questions,
        };

        return new ImportResult
        {
            Docx = document.ToArray(),
            Form = template,
            Notes = [findings[1].Text],
            Findings = findings,
        };
    }

    /// <summary>
    /// The form's fields and how many of its pages carry words; none of either where the file can't be read as a PDF.
    /// </summary>
    static (IReadOnlyList<FormField> Fields, int Pages) Read(Stream source)
    {
        using var copy = new MemoryStream();
        source.CopyTo(copy);

        try
        {
            using var pdf = Open(copy.ToArray());
            var fields = Fields(pdf);
            var pages = pdf.GetPages().Count(page => page.GetWords().Any());
            return (fields, pages);
        }
        catch (InvalidDataException)
        {
            return ([], 0);
        }
    }

    /// <summary>
    /// Opens the bytes as a PDF; any failure to read them, short of running out of memory, is reported as
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    static PdfDocument Open(byte[] bytes)
    {
        try
        {
            return PdfDocument.Open(bytes, null);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            throw new InvalidDataException("the PDF could not be read (" + failure.Message + ")", failure);
        }
    }

    /// <summary>
    /// The form's terminal fields that are typed into, ticked or chosen from, that sit on a page in a box, and whose
    /// label a field name can be made of.
    /// </summary>
    static List<FormField> Fields(PdfDocument pdf)
    {
        if (!pdf.TryGetForm(out var form))
            return [];

        var fields = new List<FormField>();
        foreach (var field in Terminal(form.Fields))
        {
            var type = field switch
            {
                AcroTextField => "text",
                AcroCheckboxField or AcroCheckboxesField => "bool",
                AcroComboBoxField or AcroListBoxField or AcroRadioButtonsField => "enum",
                _ => null,
            };
            // Fields of other types, or with no page or box, cannot be placed and are skipped.
            if (type is null || field.PageNumber is not { } page || field.Bounds is not { } bounds)
                continue;

            var (label, isDate) = Labelled(field);
            var name = TemplateAuthoring.FieldFrom(label);
            // A field whose label yields no usable name is dropped without a question.
            if (name is null)
                continue;

            if (isDate && type == "text")
                type = "date";

            var options = field switch
            {
                // A combo box offers its options, so does a list box and each radio button of a radio group.
                AcroComboBoxField combo => combo.Options.Select(option => option.Name).ToList(),
                AcroListBoxField list => list.Options.Select(option => option.Name).ToList(),
                AcroRadioButtonsField radios => radios.Children.OfType<AcroRadioButtonField>()
                    .Select((radio, index) => radio.CurrentValue?.Data is { Length: > 0 } value && value != "Off"
                        ? value : "Choice " + (index + 1)).ToList(),
                _ => [],
            };

            // A choice field that offers no options is asked as text.
            fields.Add(new FormField(name, label, type == "enum" && options.Count == 0 ? "text" : type, options, page,
                bounds.Top, bounds.Left));
        }

        return fields;
    }

    /// <summary>
    /// The fields the form's groups come down to: a radio group or a check-box group stays whole, any other group
    /// gives way to the fields it holds.
    /// </summary>
    static IEnumerable<AcroFieldBase> Terminal(IEnumerable<AcroFieldBase> fields)
    {
        foreach (var field in fields)
        {
            // Radio and check-box groups stay whole so their buttons can supply options. Any other
            // group is replaced by its fields, however deeply nested.
            if (field is AcroNonTerminalField group && field is not (AcroRadioButtonsField or AcroCheckboxesField))
            {
                foreach (var terminal in Terminal((IEnumerable<AcroFieldBase>)group.Children))
                    yield return terminal;
            }
            else
            {
                yield return field;
            }
        }
    }

    /// <summary>
    /// The field's label (its alternate name where that is short and no date mask, else its partial name made
    /// readable), cut to 60 characters, and whether it asks for a date.
    /// </summary>
    static (string Label, bool Date) Labelled(AcroFieldBase field)
    {
        var name = field.Information.AlternateName?.Trim().TrimEnd(':', '.') ?? "";
        // A label holding a mask such as "mm/dd/yyyy" marks a date. The label then comes from the
        // partial name, since the mask is not wording.
        var date = Regex.IsMatch(name, @"\b(mm|dd)\W+(dd|mm)\W+(yy|yyyy)\b", RegexOptions.IgnoreCase);
        // An alternate name longer than 60 characters also falls back to the partial name.
        var label = !date && name.Length is > 0 and <= 60
            ? char.ToUpperInvariant(name[0]) + name[1..]
            : BookmarkImporter.LabelFrom(field.Information.PartialName ?? "");

        return (label.Length > 60 ? label[..60].TrimEnd() : label, date);
    }

    /// <summary>
    /// The pieces of each line of the page, top of the page down: a word joins the first line whose span it falls
    /// in with its bottom near the line's, else starts a line of its own; a field joins the first line whose span
    /// holds a point just below its top, else gets a line of its own. Each line's pieces run left to right.
    /// </summary>
    static List<List<object>> Lines(Page page, IReadOnlyList<FormField> fields)
    {
        var lines = new List<(double Top, double Bottom, List<(double Left, object Piece)>)>();
        const double gap = 6;

        foreach (var word in page.GetWords().OrderByDescending(word => word.BoundingBox.Top)
                                 .ThenBy(word => word.BoundingBox.Left))
        {
            var box = word.BoundingBox;
            // PDF heights grow up the page, so a word joins a line only when its box overlaps the
            // line's span and its bottom lies within half its own height of the line's bottom. A
            // superscript or a word from a taller neighbouring column starts its own line instead.
            var index = lines.FindIndex(row => box.Bottom < row.Top && box.Top > row.Bottom
                                               && Math.Abs(box.Bottom - row.Bottom) < box.Height / 2);
            if (index < 0)
                lines.Add((box.Top, box.Bottom, [(box.Left, word)]));
            else
                lines[index].Item3.Add((box.Left, word));
        }

        foreach (var field in fields)
        {
            // The test point sits 6 units below the field's top, with 2 units of slack on either
            // side of a line. A field topped at 700 tests 694, so a line spanning 690 to 702 takes
            // it.
            var middle = field.Top - gap;
            var index = lines.FindIndex(row => middle <= row.Top + 2 && middle >= row.Bottom - 2);
            if (index < 0)
                lines.Add((field.Top, field.Top - gap * 2, [(field.Left, field)]));
            else
                lines[index].Item3.Add((field.Left, field));
        }

        // Lines made for fields were appended after all the word lines, so every line is sorted
        // again by its top.
        return lines.OrderByDescending(row => row.Top)
            .Select(row => Joined(row.Item3.OrderBy(piece => piece.Left).Select(piece => piece.Piece))).ToList();
    }

    /// <summary>
    /// A line's pieces, with its words joined into runs of text and the fields kept as pieces of their own; a space
    /// stands between words, and between a run of text and a field beside it.
    /// </summary>
    static List<object> Joined(IEnumerable<object> pieces)
    {
        var line = new List<object>();
        foreach (var piece in pieces)
        {
            if (piece is Word word)
            {
                if (line.Count > 0 && line[^1] is string text)
                    line[^1] = text + " " + word.Text;
                else
                    line.Add((line.Count > 0 ? " " : "") + word.Text);
            }
            else
            {
                if (line.Count > 0 && line[^1] is string text)
                    line[^1] = text + " ";

                line.Add(piece);
            }
        }

        return line;
    }

    /// <summary>
    /// A field of the form: the name its question goes by, its label, its type, its options' labels, the page it
    /// sits on, and where its box stands.
    /// </summary>
    /// <param name="Label">What it reads by.</param>
    /// <param name="Options">Its options' labels: empty for a box that is typed into.</param>
    sealed record FormField(string Id, string Label, string Type, IReadOnlyList<string> Options, int Page, double Top,
        double Left);
}
