using System.Globalization;
using System.Text;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The usage-log export as a spreadsheet: one row per event, columns in the order the log
/// names them.
///
/// <para>The escaping below follows RFC 4180 (a quote doubled, a comma or a line end inside a
/// field quoted), so the file imports the same in every spreadsheet program.</para>
/// </summary>
public static class FirmLogCsv
{
    /// <summary>
    /// The column order, which the file's first line repeats; an importer can map by position
    /// or trust the header.
    /// </summary>
    public static readonly IReadOnlyList<string> Columns =
    [
        "time_utc",
        "event",
        "kind",
        "id",
        "version",
        "action",
        "user",
        "document_id",
        "matter_id",
        "library",
    ];

    /// <summary>
    /// One record's fields in column order: the moment rendered once here so every row of the
    /// file says it the same way, an unset field blank rather than the word null, and nothing
    /// escaped (that belongs to the whole file and happens once, in Escape).
    /// </summary>
    public static string[] Row(FirmLogRecord record) =>
    [
        record.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        record.Event,
        record.Kind ?? string.Empty,
        record.TemplateId ?? string.Empty,
        record.Version?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        record.Action ?? string.Empty,
        record.User ?? string.Empty,
        record.DocumentId ?? string.Empty,
        record.MatterId ?? string.Empty,
        record.Library ?? string.Empty,
    ];

    /// <summary>
    /// The file with its header first, lines ended the RFC 4180 way (CRLF) because that is what
    /// Excel expects and every other tool reads either.
    /// </summary>
    public static string Write(IEnumerable<FirmLogRecord> records)
    {
        StringBuilder csv = new();
        Line(csv, Columns);
        foreach (FirmLogRecord record in records)
        {
            Line(csv, Row(record));
        }
        return csv.ToString();
    }

    /// <summary>
    /// The inverse of <see cref="Write"/> for the values the export put in, so a test reads the
    /// file the way a spreadsheet does (a quoted field with a comma in it is two values, not
    /// three) rather than comparing raw text.
    /// </summary>
    public static List<string[]> Parse(string csv)
    {
        List<string[]> lines = [];
        List<string> fields = [];
        StringBuilder field = new();
        bool quoted = false;
        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];
            if (quoted)
            {
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < csv.Length && csv[i + 1] == '"')
                {
                    // A doubled quote inside a quoted field stands for one quote. The second quote
                    // is consumed here so it does not close the field.
                    field.Append(csv[++i]);
                }
                else
                {
                    // This is the closing quote. Anything after it, up to the next comma, still
                    // joins the same field.
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                fields.Add(Unguard(field));
            }
            else if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n')
            {
                // This skips the LF. Only the CRLF pair ends a record, matching what Line writes.
                i++;
                fields.Add(Unguard(field));
                // A record is stored only when its CRLF is reached. Write ends every line with
                // CRLF, so its output loses no trailing row.
                lines.Add([.. fields]);
                fields.Clear();
            }
            else
            {
                // A bare CR or LF outside quotes is kept as text. Escape quotes every field
                // holding a line end, so Write's own fields only carry them inside quotes.
                field.Append(c);
            }
        }
        return lines;
    }

    /// <summary>
    /// One line, each value through Escape and the fields separated by commas, closed with CRLF.
    /// </summary>
    private static void Line(StringBuilder csv, IEnumerable<string> values)
    {
        // Every value, header names included, goes through Escape.
        csv.AppendJoin(',', values.Select(Escape));
        csv.Append("\r\n");
    }

    /// <summary>
    /// A field the way RFC 4180 needs it: quoted when it holds a comma, a quote, or a line end,
    /// with a quote inside doubled. A date or an identifier never trips this, which is the
    /// ordinary case; the rule exists so the file survives the firm's library id being anything.
    ///
    /// A cell that opens with one of the formula-introducing characters (=, +, -, @, tab or a
    /// carriage return) or with an apostrophe gets an apostrophe put in front before that, for
    /// Excel and the others: their import reads "-" and so on as the start of a calculation and
    /// runs it; Parse takes the mark straight back off so the file round-trips value for value.
    /// </summary>
    private static string Escape(string value)
    {
        // The apostrophe goes on before the quoting check, so it ends up inside the quotes. For
        // example, -1,5 becomes '-1,5 and is written as "'-1,5". Parse then collects the quoted
        // text and Unguard strips the mark.
        string safe = Guarded(value) ? "'" + value : value;
        if (safe.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            return safe;
        }
        return "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// The apostrophe is guarded too, so a value that already starts with one round-trips. 'x is
    /// written ''x, and Unguard removes only the first apostrophe.
    /// </summary>
    private static bool Guarded(string value) =>
        value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r' or '\'';

    /// <summary>
    /// Give the field back and clear the builder, the apostrophe Escape put in front taken off
    /// the front the way a spreadsheet reads it off.
    /// </summary>
    private static string Unguard(StringBuilder field)
    {
        string value = field.ToString();
        field.Clear();
        // Only one leading apostrophe comes off. That is why Guarded marks values that already
        // start with one.
        return value.StartsWith('\'') ? value[1..] : value;
    }
}
