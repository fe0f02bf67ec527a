using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads what a contract was filled in with, out of the answers file written beside a
/// Contract Express template: an XML copy or a JSON copy. The two are one answer, so they come
/// out as one list. An answer that was left blank came out with no value and is left out.
/// </summary>
/// <remarks> A repeated answer keeps what each repetition was set to, in the order given.</remarks>
public static class ContractExpressAnswers
{
    /// <summary>
    /// One answer per variable, labelled by <paramref name="labelOf"/>, with the values of its
    /// repetitions joined by "; " in repetition order.
    /// </summary>
    public static IReadOnlyList<MigrationProofAnswer> Read(Stream stream, Func<string, string> labelOf)
    {
        // The whole stream is copied first because its opening bytes are looked at before the full
        // copy is parsed, and the stream may not be able to go back to its start.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();

        // A JSON copy opens with [ after whitespace or a byte order mark; anything else is read as XML.
        var answers = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 64))
            .TrimStart('\uFEFF', ' ', '\r', '\n', '\t')
            .StartsWith('[') ? FromJson(bytes) : FromXml(bytes);
        // Answers are grouped by name ignoring case and any trailing "_S1", so "Party" and
        // "party_S1" are one variable. The key the label is made from is the first name seen for
        // that group.
        var shared = new List<MigrationProofAnswer>();
        // OrderBy keeps the original order for answers with the same repetition. Repetition 2 "b"
        // and repetition 1 "a" become "a; b". A variable is dropped only when its joined text is
        // empty.
        shared.AddRange(answers
            .GroupBy(answer => Bare(answer.Name), StringComparer.OrdinalIgnoreCase)
            .Select(variable => new MigrationProofAnswer(
                labelOf(variable.Key),
                string.Join("; ", variable
                    .OrderBy(answer => answer.Item)
                    .SelectMany(answer => answer.Values)
                    .Select(Shown))))
            .Where(answer => answer.Value.Length > 0));
        return [.. shared];
    }

    /// <summary>
    /// The JSON copy: an array of objects, one per answer variable, each with its name, its
    /// repetition in brackets and the values it was set to.
    /// </summary>
    private static IEnumerable<Answer> FromJson(byte[] bytes)
    {
        // The parse happens outside the loop because yield return is not allowed inside a try that
        // has a catch. It runs on first enumeration, not when FromJson is called.
        System.Text.Json.JsonDocument document;
        try
        {
            document = System.Text.Json.JsonDocument.Parse(
                bytes.AsMemory(bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0));
        }
        catch (System.Text.Json.JsonException)
        {
            // Unreadable JSON gives no answers instead of throwing.
            yield break; // Not a copy, or one cut short.
        }

        using (document)
        {
            // The root is an array here because its first non-space character was '['.
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object ||
                    !entry.TryGetProperty("name", out var nameElement))
                {
                    continue;
                }

                var name = nameElement.GetString();
                if (name is null or { Length: 0 })
                {
                    continue;
                }

                // Values that are not strings keep their JSON text, so true becomes "true" and
                // then shows as "Yes".
                var values = entry.TryGetProperty("values", out var valuesElement) &&
                             valuesElement.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? valuesElement.EnumerateArray().Select(value =>
                        value.ValueKind == System.Text.Json.JsonValueKind.String
                            ? value.GetString() ?? string.Empty
                            : value.ToString()).ToList()
                    : new List<string>();

                var repetition = entry.TryGetProperty("repetition", out var repeatElement) &&
                                 repeatElement.ValueKind == System.Text.Json.JsonValueKind.String
                    ? repeatElement.GetString()
                    : null;
                yield return new Answer(name, ItemOf(name, repetition), values);
            }
        }
    }

    /// <summary>
    /// The XML copy: a Variable element per answer, its name in an attribute, its repetition in
    /// RepeatContext and each value in a Value element.
    /// </summary>
    private static IEnumerable<Answer> FromXml(byte[] bytes)
    {
        XDocument document;
        try
        {
            // No DTD: a copy has none, and one that did could define an entity that reads files.
            using (var source = new MemoryStream(bytes))
            using (var reader = XmlReader.Create(source, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 33_554_432,
            }))
            {
                document = XDocument.Load(reader);
            }
        }
        catch (XmlException)
        {
            // Unreadable XML gives no answers instead of throwing.
            return Array.Empty<Answer>();
        }

        // Names are matched on local name only, so Variable elements in any namespace, at any
        // depth, are read.
        return document
            .Descendants()
            .Where(e => e.Name.LocalName == "Variable" && e.Attribute("Name")?.Value is { Length: > 0 })
            .Select(e =>
            {
                var name = e.Attribute("Name")!.Value;
                var repeat = e.Attribute("RepeatContext")?.Value;
                var values = new List<string>();
                // Only direct Value children are read. Each one's text includes all text nested
                // inside it.
                values.AddRange(e.Elements()
                        .Where(value => value.Name.LocalName == "Value")
                        .Select(value => value.Value));
                return new Answer(name, ItemOf(e.Attribute("Name")!.Value, repeat), [.. values]);
            });
    }

    /// <summary>
    /// The repetition an answer's values were given for: the number in a bracketed repetition
    /// such as "[3]"; otherwise 1 for a name ending in "_S1" and 0 for any other name.
    /// </summary>
    private static int ItemOf(string name, string? repetition)
    {
        // Length > 2 needs something between the brackets. NumberStyles.None turns down signs and
        // spaces, so "[ 3]" and "[-1]" fall through to the name rule.
        if (repetition is { Length: > 2 } bracketed &&
            int.TryParse(bracketed.Trim('[', ']'), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var item))
        {
            return item;
        }

        // A variable that is not repeated gets 0, so it sorts ahead of its "_S1" first repetition.
        return name.EndsWith("_S1", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    /// <summary>
    /// The variable's name without a trailing "_S1", so a first repetition is grouped with the
    /// answer it repeats.
    /// </summary>
    private static string Bare(string name) =>
        name.EndsWith("_S1", StringComparison.OrdinalIgnoreCase) ? name[..^3] : name;

    /// <summary>
    /// The value an answer was given, written the way a client reads it: a box as "Yes" or "No"
    /// whatever the copy called it, and a date legibly as "10 June 2027" instead of "2027-06-10T00:00:00".
    /// </summary>
    private static string Shown(string value)
    {
        var shown = value.Trim();
        if (shown.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return "Yes";
        }

        if (shown.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return "No";
        }

        // Only these two exact forms count as dates. A trailing "Z", an offset or a fraction of a
        // second leaves the text as it is.
        if (DateTime.TryParseExact(shown,
                ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var date))
        {
            // The en-AU format fixes day-month order and English month names whatever the
            // machine's culture is. Any time of day is dropped.
            return date.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-AU"));
        }

        return shown;
    }

    private sealed record Answer(string Name, int Item, IReadOnlyList<string> Values);
}
