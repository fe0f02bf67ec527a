using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// What an importer is being asked to bring across: the form the admin is replacing (when there is one)
/// and a way to look at the file's neighbours.
/// </summary>
public sealed class ImportContext
{
    /// <summary>The file's own name.</summary>
    public string FileName { get; init; } = string.Empty;

    public required string TemplateId { get; init; }

    /// <summary>The form being replaced. Null for a new one.</summary>
    public Lornetec.HttpListener.Create.Configuration.Template? Previous { get; init; }

    /// <summary>
    /// The placeholder marks the document places values by. Defaults to those of
    /// <see cref="DraftingAids.Default"/>.
    /// </summary>
    public IReadOnlyList<PlaceholderMarks>? Placeholders { get; init; } = DraftingAids.Default.Placeholders;

    /// <summary>
    /// The bytes of a neighbouring file by name, or null where there is none. Null where nothing supplies
    /// neighbours.
    /// </summary>
    public Func<string, byte[]?>? Siblings { get; init; }

    /// <summary>The largest neighbour <see cref="Sibling"/> hands back.</summary>
    public const long MaxSiblingBytes = 32L * 1024 * 1024;

    /// <summary>The neighbour by bare name, or null where there is none, the name is not bare, or it is too large.</summary>
    public Stream? Sibling(string name)
    {
        // Names with separators, a drive colon, a NUL or nothing but dots are refused before the
        // supplier is ever asked.
        if (Siblings is null || !IsBareName(name)) return null;
        var bytes = Siblings(name);
        // Missing neighbours and oversized ones both come back as null, so callers cannot tell
        // them apart. The limit is 32 × 1024 × 1024 = 33,554,432 bytes, and a file of exactly that
        // size is still returned. The stream is read-only over the supplied array.
        return bytes is null || bytes.Length > MaxSiblingBytes ? null : new MemoryStream(bytes, writable: false);
    }

    /// <summary>True for a bare name — no separators, no drive, nothing that navigates out of the directory it is looked for in.</summary>
    public static bool IsBareName(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0
        && name.Trim('.').Length > 0
        && name == Path.GetFileName(name);
}

/// <summary>A warning or an item an importer could not resolve — the admin should look at it.</summary>
public sealed record ImportNote
{
    /// <summary>What kind of thing this was — "control", "image", "anchor", a font name, and so on.</summary>
    public required string Kind { get; init; }

    /// <summary>How certain the converter is that something was lost or placed somewhere new.</summary>
    public required ImportConfidence Confidence { get; init; }

    /// <summary>What the admin needs to know.</summary>
    public required string Text { get; init; }

    /// <summary>A few words of the original text the note is about, where there are any.</summary>
    public string? Excerpt { get; init; }

    /// <summary>A short locator for the admin — a page, a region, a part name.</summary>
    public string? Where { get; init; }
}

/// <summary>The result of converting a file made for one product into something the library can hold.</summary>
public sealed class ImportResult
{
    /// <summary>
    /// Assessed counts the controls in these bytes, so they must be the finished converted
    /// document.
    /// </summary>
    public required byte[] Docx { get; init; }

    /// <summary>Warnings and unresolved items, for the admin to look at rather than discover hours later.</summary>
    public IReadOnlyList<string> Notes { get; init; } = System.Array.Empty<string>();

    /// <summary>The same observations, with where each applies and how sure the converter is. Empty when the converter did not classify them.</summary>
    public IReadOnlyList<ImportNote> Findings { get; init; } = System.Array.Empty<ImportNote>();

    /// <summary>
    /// The form the admin is replacing, with the converted document filled in. Null where nothing asked
    /// for one.
    /// </summary>
    public Lornetec.HttpListener.Create.Configuration.Template? Form { get; init; }
}

/// <summary>
/// What an import brought across, measured so the admin can review it before deciding.
/// </summary>
public sealed record ImportAssessment
{
    /// <summary>The share of the source's things that carried over, 0 to 1.</summary>
    public required double Score { get; init; }

    /// <summary>How many places the result holds. 0 means the score says nothing.</summary>
    public int Places { get; init; }

    /// <summary>Lines describing what was brought across, in the text the screen shows.</summary>
    public IReadOnlyList<string> Reads { get; init; } = System.Array.Empty<string>();

    /// <summary>Lines describing what the admin must rebuild, in the text the screen shows.</summary>
    public IReadOnlyList<string> Leaves { get; init; } = System.Array.Empty<string>();

    /// <summary>An assessment that says nothing about the file.</summary>
    public static readonly ImportAssessment None = new() { Score = 0 };
}

/// <summary>
/// Reads a document some other product makes — a Word file full of its legacy fields, or a PDF prepared
/// for printing — and produces a docx the library can hold and Word opens cleanly.
///
/// This is the extensibility point for everything the library was not built around. An importer knows
/// nothing about Clio, or about Word's FORMTEXT machinery, or about the geometry of a printed form: it
/// takes one document and returns another, together with a list of the places its judgement was needed.
/// </summary>
public interface ITemplateImporter
{
    /// <summary>A short stable name, shown in the origin badge ("Imported from Clio").</summary>
    string Id { get; }

    /// <summary>A human name for the source product.</summary>
    string Label { get; }

    /// <summary>
    /// Whether this importer recognises the file. Decides on the name and the first bytes only — no
    /// parsing.
    /// </summary>
    bool CanImport(string fileName, ReadOnlySpan<byte> head);

    /// <summary>Converts the document. Must not hold the stream open after it completes.</summary>
    ImportResult Import(Stream source, ImportContext context);

    /// <summary>
    /// The same conversion, reporting what it brought across as well. The default measures the result of
    /// <see cref="Import"/>; an importer with its own measure overrides it.
    /// </summary>
    ImportAssessment Assess(Stream source, ImportContext context) => ImportFindings.Assessed(Import(source, context));

    /// <summary>
    /// Bare names of the other files this document refers to by name within the same container. None by
    /// default.
    /// </summary>
    IEnumerable<string> SiblingsOf(string fileName) => System.Array.Empty<string>();
}

/// <summary>How <see cref="ImportResult.Findings"/> are read everywhere a list of them is taken at face value.</summary>
public static class ImportFindings
{
    /// <summary>
    /// The judgements the importer has left — its findings where it keeps them, otherwise its notes, each
    /// read as something to check.
    /// </summary>
    public static IReadOnlyList<ImportNote> Of(ImportResult result) =>
        result.Findings.Count > 0
            ? result.Findings
            : [.. result.Notes.Select(note => new ImportNote
            {
                Kind = "other", Confidence = ImportConfidence.Check, Text = note,
            })];

    /// <summary>
    /// The assessment of a result: the places the converted document holds against the notes telling the
    /// admin to rebuild something themselves.
    /// </summary>
    public static ImportAssessment Assessed(ImportResult result)
    {
        // Places are counted from the converted document itself, not from anything the importer
        // reports about it.
        var places = MigrationCensus.ControlsIn(result.Docx);

        // A note the converter never classified is read as one the person must look at,
        // so the share never claims what is unknown.
        var leaves = Of(result).Count(note => (note.Confidence == ImportConfidence.Rebuild)
            || (result.Findings.Count == 0 && note.Confidence == ImportConfidence.Check));

        // Score is places over places plus leaves. For example, 6 places and 2 leaves give 6 / 8 =
        // 0.75. With no places the score is 0 whatever the leaves, and Places = 0 marks that score
        // as meaningless. When the importer classified its findings, only Rebuild ones count as
        // leaves and Check findings do not. Reads and Leaves each hold one counted line, or
        // nothing when their count is zero.
        return new ImportAssessment
        {
            Score = places == 0 ? 0 : (double)places / (places + leaves),
            Places = places,
            Reads = places == 0 ? Array.Empty<string>() : [MigrationCensus.Count(places, "place", "places")],
            Leaves = leaves == 0 ? Array.Empty<string>() : [MigrationCensus.Count(leaves, "thing to rebuild", "things to rebuild")],
        };
    }
}
