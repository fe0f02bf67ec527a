using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The part of a document's autonumbering ("1.1.1", "a.", "(A)") that can be read out of the
/// file's numbering and style definitions.
/// </summary>
public sealed class WordNumbering
{
    private readonly Dictionary<string, Style> _styles;
    private readonly Dictionary<int, NumberingInstance> _instances;
    private readonly Dictionary<int, AbstractNum> _abstracts;

    private WordNumbering(Styles? styles, Numbering? numbering)
    {
        _styles = styles?
            .Elements<Style>()
            .Where(style => style.StyleId?.Value is not null)
            .GroupBy(style => style.StyleId!.Value!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal)
            ?? [];
        _instances = numbering?
            .Elements<NumberingInstance>()
            .Where(instance => instance.NumberID?.Value is not null)
            .GroupBy(instance => instance.NumberID!.Value)
            .ToDictionary(group => group.Key, group => group.First())
            ?? [];
        _abstracts = numbering?
            .Elements<AbstractNum>()
            .Where(list => list.AbstractNumberId?.Value is not null)
            .GroupBy(list => list.AbstractNumberId!.Value)
            .ToDictionary(group => group.Key, group => group.First())
            ?? [];
    }

    /// <summary>The numbering definitions of <paramref name="document"/>.</summary>
    public static WordNumbering Of(WordprocessingDocument document) =>
        new(document.MainDocumentPart?.StyleDefinitionsPart?.Styles,
            document.MainDocumentPart?.NumberingDefinitionsPart?.Numbering);

    /// <summary>True when a paragraph style of that id is declared.</summary>
    public bool HasStyle(string styleId) => _styles.ContainsKey(styleId);

    /// <summary>
    /// True when the style's paragraphs draw their numbering from a numbering instance the
    /// document actually declares.
    /// </summary>
    public bool IsNumberedStyle(string styleId) =>
        StyleNumbering(styleId) is { NumberId: > 0 } numbering && _instances.ContainsKey(numbering.NumberId);

    /// <summary>
    /// The label each numbered paragraph of <paramref name="body"/> would show in Word: its
    /// numbering as declared, restarted and re-counted the way Word counts it.
    /// </summary>
    public IReadOnlyDictionary<Paragraph, string> Labels(OpenXmlElement body)
    {
        var labels = new Dictionary<Paragraph, string>();
        var counters = new Dictionary<int, int[]>();
        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            if (NumberingOf(paragraph) is not (var numberId, var level))
            {
                continue;
            }
            var levels = Levels(numberId);
            if (levels is null || level < 0 || level >= levels.Count)
            {
                continue;
            }
            if (!counters.TryGetValue(numberId, out var count))
            {
                count = [.. levels.Select(level => level.Start - 1)];
                counters[numberId] = count;
            }
            count[level]++;
            // A sibling restarts everything below it.
            for (var deeper = level + 1; deeper < count.Length; deeper++)
            {
                count[deeper] = levels[deeper].Start - 1;
            }
            labels[paragraph] = Label(levels, count, level);
        }
        return labels;
    }

    /// <summary>
    /// The 0-based level of the numbering instance the paragraph is in, or null when it has
    /// none the document declares.
    /// </summary>
    public int? ListLevel(Paragraph paragraph) =>
        NumberingOf(paragraph) is (var numberId, var level) && _instances.ContainsKey(numberId) ? level : null;

    /// <summary>
    /// The numbering instance a paragraph draws from and the 0-based level it sits at,
    /// falling back to the ones a style supplies.
    /// </summary>
    private (int NumberId, int Level)? NumberingOf(Paragraph paragraph)
    {
        var properties = paragraph.ParagraphProperties?.NumberingProperties;
        var styleNumbering = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value is { } style
            ? StyleNumbering(style)
            : null;
        if ((properties?.NumberingId?.Val?.Value ?? styleNumbering?.NumberId) is null or 0)
        {
            return null;
        }
        return (properties?.NumberingId?.Val?.Value ?? styleNumbering!.Value.NumberId,
            properties?.NumberingLevelReference?.Val?.Value ?? styleNumbering?.Level ?? 0);
    }

    /// <summary>
    /// The numbering instance and level a style supplies, following its base style when it adds
    /// none.
    /// </summary>
    private (int NumberId, int Level)? StyleNumbering(string styleId)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var current = styleId;
             current is not null && seen.Add(current) && _styles.TryGetValue(current, out var style);
             current = style.BasedOn?.Val?.Value)
        {
            if (style.StyleParagraphProperties?.NumberingProperties is not { } properties)
            {
                continue;
            }
            var numberId = properties.NumberingId?.Val?.Value ?? 0;
            return (numberId,
                properties.NumberingLevelReference?.Val?.Value ?? LevelNaming(numberId, styleId) ?? 0);
        }
        return null;
    }

    /// <summary>
    /// The level of the instance's numbering definition that names the style as its paragraph
    /// style, used when the style supplies no level of its own.
    /// </summary>
    private int? LevelNaming(int numId, string styleId)
    {
        if (AbstractOf(numId) is not { } list)
        {
            return null;
        }
        return list.Elements<Level>()
            .FirstOrDefault(level => level.ParagraphStyleIdInLevel?.Val?.Value == styleId)
            ?.LevelIndex?.Value;
    }

    /// <summary>
    /// The numbering definition an instance draws its levels from.
    /// </summary>
    private AbstractNum? AbstractOf(int numId) =>
        _instances.TryGetValue(numId, out var instance) &&
            instance.AbstractNumId?.Val?.Value is { } abstractId
            ? _abstracts.GetValueOrDefault(abstractId)
            : null;

    /// <summary>The levels of the numbering instance, with their overrides applied.</summary>
    private List<LevelFormat>? Levels(int numId)
    {
        if (AbstractOf(numId) is not { } abstractDefinition)
        {
            return null;
        }
        var overrides = _instances[numId].Elements<LevelOverride>()
            .GroupBy(o => o.LevelIndex?.Value ?? 0)
            .ToDictionary(group => group.Key, group => group.First());
        var levels = new List<LevelFormat>();
        foreach (var level in abstractDefinition.Elements<Level>().OrderBy(level => level.LevelIndex?.Value ?? 0))
        {
            var index = level.LevelIndex?.Value ?? levels.Count;
            var start = overrides.GetValueOrDefault(index)?.StartOverrideNumberingValue?.Val?.Value ??
                level.StartNumberingValue?.Val?.Value ?? 1;
            var format = level.NumberingFormat?.Val?.InnerText ?? "decimal";
            levels.Add(new LevelFormat(start, format, level.LevelText?.Val?.Value ?? string.Empty));
        }
        return levels;
    }

    /// <summary>
    /// The label of the item at <paramref name="level"/>: that level's own template, with every
    /// numbering placeholder in it - even one from an outer level - filled in.
    /// </summary>
    private static string Label(List<LevelFormat> levels, int[] counts, int level)
    {
        var label = new StringBuilder();
        var text = levels[level].Text;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '%' || index + 1 >= text.Length || !char.IsAsciiDigit(text[index + 1]))
            {
                label.Append(text[index]);
                continue;
            }
            var referenced = text[index + 1] - '1';
            if (referenced >= 0 && referenced < levels.Count)
            {
                label.Append(Formatted(Math.Max(counts[referenced], levels[referenced].Start),
                    levels[referenced].Format));
            }
            index++;
        }
        return label.ToString().TrimEnd('.', ' ');
    }

    /// <summary>One number, written the way its level's format calls for.</summary>
    private static string Formatted(int value, string format) => format switch
    {
        "lowerLetter" => Letters(value).ToLowerInvariant(),
        "upperLetter" => Letters(value),
        "lowerRoman" => Roman(value).ToLowerInvariant(),
        "upperRoman" => Roman(value),
        "none" or "bullet" => string.Empty,
        _ => value.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>1-based capital letters: A, B, ... Z, AA, BB; lowercase is applied by the format.</summary>
    private static string Letters(int value) =>
        value < 1 ? string.Empty
        : new string((char)('A' + ((value - 1) % 26)), ((value - 1) / 26) + 1);

    /// <summary>A roman numeral's capital letters; lowercase is applied by the format.</summary>
    private static string Roman(int value)
    {
        var result = new StringBuilder();
        foreach (var (fact, symbol) in new (int, string)[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"),
            (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        })
        {
            while (value >= fact)
            {
                result.Append(symbol);
                value -= fact;
            }
        }
        return result.ToString();
    }

    /// <summary>The start, display format, and text template of one numbering level.</summary>
    private sealed record LevelFormat(int Start, string Format, string Text);
}
