using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads the paragraph and list styles a document offers, named as Microsoft Word names them.
/// </summary>
public static class WordStyles
{
    /// <summary>How far down the chain of styles an inherited property is looked for before the answer comes up empty.</summary>
    private const int MaxBasedOnDepth = 16;

    /// <summary>The outline level of body text; a level from it up counts as none.</summary>
    private const int BodyTextLevel = 9;

    /// <summary>The styles a document offers, numbered ones first, then by name; none when the file cannot be read.</summary>
    public static IReadOnlyList<WordStyle> Read(byte[] docx)
    {
        try
        {
            // The stream is not writable and the package is opened for reading only, so the
            // caller's bytes are never changed.
            using var document = WordprocessingDocument.Open(new MemoryStream(docx, false), false, WordFile.Settings);

            // A document without a main part or a style part gives null here, and the overload
            // below turns that into an empty list.
            return Read(document.MainDocumentPart?.StyleDefinitionsPart?.Styles);
        }
        catch (Exception failure) when (WordFile.Unreadable(failure))
        {
            // Only failures that WordFile.Unreadable accepts become an empty list. Any other
            // exception still propagates.
            return Array.Empty<WordStyle>();
        }
    }

    /// <summary>The styles a document offers, in the order of <see cref="Read(byte[])"/>.</summary>
    /// <remarks>
    /// No style part gives none. Of styles sharing an identifier the first counts, and only
    /// paragraph and list styles are listed.
    /// </remarks>
    public static IReadOnlyList<WordStyle> Read(Styles? styles)
    {
        if (styles is null)
        {
            return Array.Empty<WordStyle>();
        }

        // Styles with no identifier are dropped. Grouping before ToDictionary keeps the first
        // style of each identifier in document order, where ToDictionary alone would throw on a
        // duplicate.
        var byId = styles.Elements<Style>()
            .Where(style => !string.IsNullOrEmpty(style.StyleId?.Value))
            .GroupBy(style => style.StyleId!.Value!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var result = new List<WordStyle>();

        // Numbered and OutlineLevel both follow basedOn, so a style whose base has numbering
        // counts as numbered. An outline level of 0 to 8 is kept, and 9 or more, body text,
        // becomes null.
        result.AddRange(
            (from style in byId.Values
            where IsParagraphOrNumbering(style)
            select new WordStyle
            {
                // The filters above guarantee a non-empty StyleId and a non-null Type, so the
                // null-forgiving reads hold here.
                StyleId = style.StyleId!.Value!,
                Name = ShownName(style),
                Kind = style.Type!.Value == StyleValues.Numbering ? "numbering" : "paragraph",
                Numbered = style.Type.Value == StyleValues.Numbering
                    || Inherited<bool>(style, byId,
                        own => own.StyleParagraphProperties?.NumberingProperties is not null ? true : null) == true,
                OutlineLevel = Inherited<int>(style, byId,
                    own => own.StyleParagraphProperties?.OutlineLevel?.Val?.Value is { } level ? level : null) is { } depth
                    && depth < BodyTextLevel
                    ? depth
                    : null,
            })
            .OrderBy(style => style.Numbered ? 0 : 1)
            .ThenBy(style => style.Name, StringComparer.CurrentCultureIgnoreCase));

        return [.. result];
    }

    /// <summary>Whether the style formats paragraphs or is a list style.</summary>
    private static bool IsParagraphOrNumbering(Style style)
    {
        return style.Type?.Value == StyleValues.Paragraph
            || style.Type?.Value == StyleValues.Numbering;
    }

    /// <summary>
    /// The name the style's own properties give it, its first letter capitalised when that is
    /// lower-case; the identifier when the style has no name.
    /// </summary>
    private static string ShownName(Style style)
    {
        var name = style.StyleName?.Val?.Value;

        if (string.IsNullOrWhiteSpace(name))
        {
            return style.StyleId!.Value!;
        }

        // The whitespace check leaves name with at least one character. Only the first letter
        // changes: "heading 1" shows as "Heading 1".
        return char.IsLower(name![0])
            ? char.ToUpperInvariant(name[0]) + name[1..]
            : name;
    }

    /// <summary>
    /// A value the style or one of the styles it is based on sets, looked down the chain of
    /// <c>w:basedOn</c> for at most <see cref="MaxBasedOnDepth"/> steps, null when nothing up
    /// the chain sets it.
    /// </summary>
    /// <remarks>
    /// The bound keeps a style that loops back on itself from being followed without limit.
    /// </remarks>
    private static T? Inherited<T>(
        Style style,
        IReadOnlyDictionary<string, Style> byId,
        Func<Style, T?> read )
        where T : struct
    {
        var current = style;

        // At most MaxBasedOnDepth styles are read, the style itself and 15 bases. A loop such as A
        // based on B based on A ends after 16 steps with null.
        for (var step = 0; current is not null && step < MaxBasedOnDepth; step++)
        {
            if (read(current) is { } value)
            {
                return value;
            }

            var basedOnId = current.BasedOn?.Val?.Value;
            // A base identifier that no listed style has ends the chain, as does a style with no
            // basedOn.
            current = basedOnId is not null && byId.TryGetValue(basedOnId, out var next) ? next : null;
        }

        return null;
    }
}
