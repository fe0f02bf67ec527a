using System.Globalization;
using System.Security;

using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What the export hands back once it has read the firm's folder: the CSV text and the figures
/// around it, so the page says what it wrote and what it left out.
/// </summary>
public sealed record FirmLogExported
{
    /// <summary>The file's text, header line first, ready to be a browser download.</summary>
    public required string Csv { get; init; }

    /// <summary>How many event rows it holds.</summary>
    public int Rows { get; init; }

    /// <summary>How many daily files were read to build it.</summary>
    public int Files { get; init; }

    /// <summary>
    /// Lines that were not whole records, which the export counts instead of failing on.
    /// </summary>
    public int Skipped { get; init; }

    /// <summary>True when the range held more events than the export puts in one file.</summary>
    public bool Truncated { get; init; }

    /// <summary>Which folder the files were read from.</summary>
    public required string Folder { get; init; }
}

/// <summary>
/// Puts the firm's usage log back together as one spreadsheet: reads the day files under the
/// configured folder over a range the lawyer named, and refuses the things the page's own
/// checks would have caught anyway when a request arrives some other way than the page.
/// </summary>
public static class FirmLogExport
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(FirmLogExport));

    /// <summary>
    /// Reads <paramref name="from"/> through <paramref name="to"/> (both calendar days
    /// "yyyy-MM-dd", inclusive, read as UTC) out of the configured folder, optionally narrowed
    /// to the named events. Throws <see cref="OwnerToolsRefusedException"/> for a malformed
    /// range or an unknown event (Invalid), when the log is off (Conflict), or when the folder
    /// cannot be read (LibraryRefused).
    /// </summary>
    public static FirmLogExported Run(
        Configuration.ICreateSettings? settings,
        string from,
        string to,
        IReadOnlyCollection<string>? events)
    {
        // A missing folder means the log is off. It is checked before the dates so that state is
        // reported first.
        string folder = FirmLogSettings.Folder(settings)
            ?? throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.Conflict,
                "firmLogOff",
                "The usage log is off: your firm turns it on by naming its folder in firm settings, under Usage log.");
        // Both days must parse. AdjustToUniversal keeps the parsed midnight as a UTC value,
        // whereas AssumeUniversal alone would shift it to local time.
        if (!Day(from, out DateTime first) || !Day(to, out DateTime last))
        {
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.Invalid,
                "datesInvalid",
                "Choose the first and last day to export.");
        }
        // Equal days are allowed and export that single day.
        if (last < first)
        {
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.Invalid,
                "datesInvalid",
                "The last day is before the first.");
        }
        // Null events means no narrowing. An empty collection also has no unknown name, so it
        // passes this check.
        string? unknown = events?.FirstOrDefault(name => !FirmLogEvents.All.Contains(name));
        if (unknown is not null)
        {
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.Invalid,
                "eventInvalid",
                $"'{unknown}' is not something the usage log records.");
        }

        FirmLogRead read;
        try
        {
            // The end is passed as the day after the last day, so the last day is read whole. For
            // example, 2026-03-01 to 2026-03-01 reads from 2026-03-01 00:00 up to 2026-03-02
            // 00:00.
            read = FirmLogReader.Read(folder, first, last.AddDays(1), events, 100000);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // The log keeps the full exception, while the user sees only its message and what
            // access the account needs.
            Log.Warn($"The usage log in {folder} could not be read.", exception);
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.LibraryRefused,
                "firmLogUnreadable",
                $"The usage log in {folder} could not be read: {exception.Message} " +
                $"Your account needs to read that folder; lawyers need only to write to it.");
        }
        // Skipped lines are logged only when there are some. The count also reaches the page
        // through Skipped.
        if (read.Skipped > 0)
        {
            Log.Info($"The usage log export skipped {read.Skipped} line(s) that are not whole records, in {read.Files} file(s) under {folder}.");
        }
        return new FirmLogExported
        {
            Csv = FirmLogCsv.Write(read.Records),
            Rows = read.Records.Count,
            Files = read.Files,
            Skipped = read.Skipped,
            Truncated = read.Truncated,
            Folder = folder,
        };
    }

    /// <summary>
    /// A calendar day as the product writes it ("yyyy-MM-dd"): only that shape, and only dates
    /// that exist, so a typed "2026-17-01" is a mistake the request names rather than a range
    /// that quietly covers nothing.
    /// </summary>
    private static bool Day(string value, out DateTime day) => DateTime.TryParseExact(
        value,
        "yyyy-MM-dd",
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
        out day);
}
