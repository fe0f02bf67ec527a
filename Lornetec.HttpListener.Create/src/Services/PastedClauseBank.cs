using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Splits a pasted run of plain text into clauses, one per heading-like line. Lines before the
/// first heading are left out.
/// </summary>
public sealed class PastedClauseBank : IClauseBankImporter
{
    /// <summary>
    /// The Id this reader goes by.
    /// </summary>
    public const string ReaderId = "paste";

    // The longest a line may be, in words, and still count as a heading.
    private const int MaxHeadingWords = 12;

    /// <inheritdoc/>
    public string Id => ReaderId;

    /// <inheritdoc/>
    public string Label => "Pasted text, split by heading";

    /// <inheritdoc/>
    public bool CanRead(string fileName, ReadOnlySpan<byte> head) =>
        fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public ClauseBankResult Read(Stream source, ClauseBankContext context)
    {
        // Splitting on '\n' alone still handles CRLF text, because the trim below strips each
        // trailing '\r'.
        using var reader = new StreamReader(source, System.Text.Encoding.UTF8);

        // Trimmed and blanks dropped: pasted text is often indented or padded out with blank rows.
        var lines = reader.ReadToEnd()
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        var entries = new List<ClauseBankEntry>();
        (string Name, List<string> Lines)? open = null;
        var preamble = 0;     // lines before the first heading
        var empty = 0;        // headings with nothing under them

        foreach (var line in lines)
        {
            if (IsHeading(line))
            {
                // A new heading first closes the clause before it, so a heading followed straight
                // by another heading is counted as empty.
                Close();
                open = (ClauseBankShaping.WithoutTypedNumber(line), new List<string>());
            }
            else if (open is null)
            {
                preamble++;
            }
            else
            {
                open.Value.Lines.Add(line);
            }
        }
        // The last clause has no heading after it to close it, so it is closed here.
        Close();

        var notes = new List<string>();
        if (preamble > 0)
        {
            notes.Add($"{preamble} line{(preamble == 1 ? "" : "s")} before the first heading " +
                      $"{(preamble == 1 ? "was" : "were")} left out");
        }
        if (empty > 0)
        {
            notes.Add($"{empty} heading{(empty == 1 ? "" : "s")} with nothing under " +
                      $"{(empty == 1 ? "it" : "them")} {(empty == 1 ? "was" : "were")} left out");
        }

        return new ClauseBankResult { Entries = entries, Notes = notes };

        void Close()
        {
            // Before the first heading nothing is open, and this returns without doing anything.
            if (open is not var (name, body)) return;
            open = null;

            if (body.Count == 0)
            {
                empty++;
                return;
            }

            // With KeepHeading the heading, with its typed number already stripped, becomes the
            // first paragraph.
            var lines = context.Split.KeepHeading ? [name, .. body] : body;
            IEnumerable<OpenXmlElement> blocks = lines.Select(line => (OpenXmlElement)new Paragraph(
                new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve })));
            entries.Add(new ClauseBankEntry
            {
                Name = name,
                Docx = ClauseBankFiles.Of(blocks),
                StartsWithHeading = context.Split.KeepHeading,
            });
        }
    }

    /// <summary>
    /// line[^1] never sees an empty line, since blank lines were dropped. A line that is only a
    /// typed number is not a heading, so it lands in the open clause or the preamble.
    /// </summary>
    static bool IsHeading(string line) =>
        // Headings are short, and do not end in the punctuation a clause line carries.
        line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= MaxHeadingWords
        && line[^1] is not (',' or '.' or ':' or ';')
        && ClauseBankShaping.WithoutTypedNumber(line).Length > 0;
}
