/*
 * Sets the dirty flag on TOC and STYLEREF fields in the given stories, so they are recomputed from
 * the document's text. Both kinds of field are handled: simple fields, and complex fields built
 * from FieldChar runs. If any ASK or FILLIN instruction appears in any story, nothing is marked
 * and the count is zero.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Marks the fields whose results are read from the document's text, so that they are updated.
/// </summary>
public static class StaleFields
{
    private static readonly string[] ReadTheText = ["TOC", "STYLEREF"];
    private static readonly string[] Prompting = ["ASK", "FILLIN"];

    /// <summary>How many fields the pass marked; none where any field prompts.</summary>
    public static int Mark(IEnumerable<OpenXmlElement> stories)
    {
        // The stories are walked twice, once for the prompt check and once for marking, so they
        // are materialized first.
        var list = stories.ToList();
        if (list.Any(story => Instructions(story).Any(instruction => Is(instruction, Prompting))))
            return 0;

        int marked = 0;
        foreach (var story in list)
        {
            foreach (var field in story.Descendants<SimpleField>().Where(field => Reads(field.Instruction?.Value)))
            {
                field.Dirty = true;
                marked++;
            }

            // Holds the latest Begin character until a Separate or a matching code is seen; for a
            // complex field, the flag goes on the Begin, not on the code.
            FieldChar? begun = null;
            foreach (OpenXmlElement element in story.Descendants())
            {
                if (element is FieldChar start && start.FieldCharType?.Value == FieldCharValues.Begin)
                    begun = start;
                else if (element is FieldChar separator && separator.FieldCharType?.Value == FieldCharValues.Separate)
                    begun = null; // the part printed, not the field being asked about
                else if (element is FieldCode { } code && begun is not null && Reads(code.Text))
                {
                    begun.Dirty = true;
                    // Clearing here means a field whose instruction spans several FieldCode runs
                    // is marked and counted once.
                    begun = null;
                    marked++;
                }
            }
        }

        return marked;
    }

    private static bool Reads(string? instruction) => Is(instruction, ReadTheText);

    private static bool Is(string? instruction, string[] types)
    {
        // Only the first word is compared, ignoring case: " toc \o" trims and splits to "toc",
        // which matches TOC.
        var type = instruction?.TrimStart().Split(' ', 2)[0];
        return type is not null && types.Contains(type, StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> Instructions(OpenXmlElement story) =>
        story.Descendants<SimpleField>().Select(field => field.Instruction?.Value ?? string.Empty)
            .Concat(story.Descendants<FieldCode>().Select(code => code.Text));
}
