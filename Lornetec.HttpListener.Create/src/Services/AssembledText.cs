using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The text a layered Word import left at each place of its form: what the other tool had typed
/// there, recorded so the admin sees which words now stand for a question.
/// </summary>
public static class AssembledText
{
    private const int ExcerptsShown = 5;

    /// <summary>
    /// The result with one carried finding naming how many of its form's questions the document
    /// places, and the first few words shown at those places. Earlier findings are kept; a result
    /// whose document places none of its questions comes back as it was.
    /// </summary>
    public static ImportResult Mark(ImportResult result, ImportContext context)
    {
        if (result.Form is not { } form)
        {
            return result;
        }

        List<(string Field, string Text)> places;
        using (WordprocessingDocument document = WordprocessingDocument.Open(
            new MemoryStream(result.Docx, false), false, WordFile.Settings))
        {
            // A place is a content control whose tag is one of the form's question ids.
            places = TemplateSlots.Stories(document)
                .SelectMany(story => story.Descendants<SdtElement>())
                .Select(control => (Field: control.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value ?? "",
                    Text: string.Concat(control.Descendants<Text>().Select(text => text.Text)).Trim()))
                .Where(place => form.Field(place.Field) is not null)
                .ToList();
        }

        var questions = places.Select(place => place.Field).Distinct(StringComparer.Ordinal).Count();
        if (questions == 0)
        {
            return result;
        }

        var shown = places.Select(place => place.Text).Where(text => text.Length > 0)
            .Distinct(StringComparer.Ordinal).Take(ExcerptsShown)
            .Select(text => text.Length <= 80 ? text : text[..77] + "…")
            .ToList();

        return new()
        {
            Docx = result.Docx,
            Form = result.Form,
            Notes = result.Notes,
            Findings = ImportFindings.Of(result)
                .Append(new()
                {
                    Kind = "question",
                    Confidence = ImportConfidence.Carried,
                    Text = "Read " + MigrationCensus.Count(questions, "question", "questions") + " where "
                        + (context.FileName is { Length: > 0 } name ? name : "the file") + " had text to fill in",
                    Excerpt = shown.Count == 0 ? null : string.Join("; ", shown),
                })
                .ToArray(),
        };
    }
}
