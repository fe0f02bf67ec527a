using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Word's file check as a gate on Word templates and on Create's own output.
/// </summary>
public static class TemplateGateValidation
{
    /// <summary>How deep into a template's check Create reads. The first errors carry the point.</summary>
    private const int MostErrors = 50;

    private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateGateValidation));

    /// <summary>
    /// Open-xml validation's verdicts on a document.
    /// </summary>
    public static IReadOnlyList<Error> Errors(byte[] docx)
    {
        // Opened read-only over a non-writable stream, so checking never alters the caller's
        // bytes.
        using var document = WordprocessingDocument.Open(new MemoryStream(docx, false), false, WordFile.Settings);
        // The cap stops validation after MostErrors findings, so a badly broken file yields at
        // most that many.
        var validator = new OpenXmlValidator(FileFormatVersions.Microsoft365)
        {
            MaxNumberOfErrors = MostErrors,
        };
        // Key leaves out the XPath, so the same error at another spot in the same part matches an
        // accepted one. Message keeps the XPath for the logs. An error with no part gets an empty
        // Part.
        return
        [
            .. from error in validator.Validate(document)
               select new Error(
                   Key: $"{error.Id}|{error.Part?.Uri}|{error.Description}",
                   Message: $"{error.Part?.Uri} {error.Path?.XPath}: {error.Description}",
                   Part: error.Part?.Uri.ToString() ?? string.Empty),
        ];
    }

    /// <summary>
    /// Each part with errors, said plainly.
    /// </summary>
    public static IReadOnlyList<string> Plain(IReadOnlyList<Error> errors) =>
        Said(errors, part =>
            "Word's file check found something it does not expect in " + Where(part) +
            ". Word may still open it: open the Word template in Word, save it, and add it again.");

    /// <summary>
    /// Its errors beyond the ones its source already has, each said plainly: the gate
    /// on a generated document.
    /// </summary>
    public static IReadOnlyList<string> Beyond(
        byte[] docx, IReadOnlySet<string> accepted) =>
        Said(
            [.. Errors(docx).Where(error => !accepted.Contains(error.Key))],
            part =>
                "A document made from it has something in " + Where(part) +
                " that Word's file check does not expect and the Word template does not have. " +
                "Create made it, so send your logs to Lornetec (Settings, Support, Export logs).");

    /// <summary>
    /// Logs each distinct message once, then returns one sentence per distinct part: ten errors in
    /// the text give one message. No errors give an empty list and no log lines.
    /// </summary>
    private static IReadOnlyList<string> Said(IReadOnlyList<Error> errors, Func<string, string> plain)
    {
        foreach (var message in errors.Select(e => e.Message).Distinct())
            Log.Info($"Template check: {message}");
        return [.. errors.Select(e => e.Part).Distinct().Select(plain)];
    }

    /// <summary>
    /// Ordinal prefixes catch every numbered header and footer part. An empty part falls to the
    /// last arm.
    /// </summary>
    private static string Where(string part) => part switch
    {
        "/word/document.xml" => "its text",
        "/word/settings.xml" => "its settings",
        "/word/styles.xml" => "its styles",
        "/word/numbering.xml" => "its numbered lists",
        "/word/footnotes.xml" or "/word/endnotes.xml" => "its footnotes",
        _ when part.StartsWith("/word/header", StringComparison.Ordinal) ||
               part.StartsWith("/word/footer", StringComparison.Ordinal) => "a header or footer",
        _ => "one of its parts",
    };

    /// <summary>
    /// One thing Word's file check makes of a Word document.
    /// </summary>
    /// <param name="Key">What it is: its id, part and description.</param>
    /// <param name="Message">Where it is, worded for Lornetec's logs.</param>
    /// <param name="Part">Which document part the problem is in, or empty when it has none.</param>
    public sealed record Error(string Key, string Message, string Part);
}
