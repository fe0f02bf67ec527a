/*
 * Reads and writes per-template migration records stored under each template folder in the
 * library, and shapes them for display. ListAsync scans top-level folders whose names are valid
 * template ids, lists each one's migration folder concurrently, and parses the record file when
 * one exists. Parse discards anything it cannot read or whose state is unknown, so such records
 * behave as absent. SaveAsync writes with the same serializer options that Parse reads with. View
 * merges a record with its published template, if any.
 */
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

public sealed record MigrationDecision
{
    public required string Field { get; init; }

    public required string Label { get; init; }

    public required string Type { get; init; }

    public TemplateBinding? Binding { get; init; }

    public IReadOnlyList<TemplateEnumOption> Options { get; init; } = Array.Empty<TemplateEnumOption>();

    public required JsonElement Before { get; init; }

    public required MigrationStep Made { get; init; }
}

/// <summary>
/// Where a migration record lives — <c>{id}/migration/source.json</c> in the library.
/// </summary>
public static class MigrationProgress
{
    public const string Folder = "migration";
    public const string File = "source.json";

    /// <summary>
    /// Copies the shared CreateJson options and adds indentation and case-insensitive property
    /// names. Save and Parse both use this instance, so a written record reads back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(CreateJson.Options)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// For example, template id "abc" gives "abc/migration/source.json".
    /// </summary>
    public static string PathOf(string templateId) => $"{templateId}/{Folder}/{File}";

    /// <summary>
    /// Every record in the library, keyed by template id. Only each template's migration folder is asked after —
    /// not the template bodies.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, MigrationRecord>> ListAsync(
        LibraryTree tree, CancellationToken cancellationToken)
    {
        var items = await tree.ListAsync(string.Empty, cancellationToken).ConfigureAwait(false);
        // A null root listing counts as empty. Only folders whose names pass TemplateId.IsValid
        // are visited, and all of their migration listings run at once.
        var records = await Task.WhenAll((items ?? Array.Empty<LibraryItem>()).Where(template => template.IsFolder
            && TemplateId.IsValid(template.Name)).Select(async template =>
        {
            var listing = await tree.ListAsync(template.Name + "/" + Folder, cancellationToken).ConfigureAwait(false);
            // Needs an exact, case-sensitive name match, and the entry must not be a folder. A
            // template without one yields a null entry.
            var file = listing?.FirstOrDefault(file => !file.IsFolder && file.Name == File);
            if (file is null)
            {
                return (template.Name, (MigrationRecord?)null);
            }

            return (template.Name, Parse(await tree.ReadAsync(file, cancellationToken).ConfigureAwait(false)));
        })).ConfigureAwait(false);
        // Null entries, from a missing file or a rejected parse, are dropped. Keys compare
        // ordinally, so ids that differ only in case stay separate.
        return records.Where(each => each.Item2 is not null).ToDictionary(each => each.Item1, each => each.Item2!, StringComparer.Ordinal);
    }

    public static Task SaveAsync(ILibraryPublisher library, string templateId, MigrationRecord record, CancellationToken cancellationToken)
        => library.WriteAsync(PathOf(templateId), JsonSerializer.SerializeToUtf8Bytes(record, Json), cancellationToken);

    /// <summary>A record that is not valid progress — a hand edit, an older format, a state this build does not know — is no record at all.</summary>
    public static MigrationRecord? Parse(byte[] bytes)
    {
        try
        {
            var record = JsonSerializer.Deserialize<MigrationRecord>(bytes, Json);
            // The source key must be non-empty, and the state must be one of three exact strings.
            // For example, "Draft" or a record with no Source gives null.
            return record is { Source.Key.Length: > 0, State: "draft" or "skipped" or "signedOff" } ? record : null;
        }
        catch (JsonException)
        {
            // Only JsonException is mapped to null. Any other exception still reaches the caller.
            return null;
        }
    }

    /// <param name="offered">The template if the record's draft was published.</param>
    public static MigrationRecordView View(string templateId, MigrationRecord record, Template? offered) => new()
    {
        TemplateId = templateId,
        SourceKey = record.Source.Key,
        SourceName = record.Source.Name,
        SourceFolder = record.Source.Folder,
        SourcePath = record.Source.Path,
        Importer = record.Importer,
        State = offered is not null && record.State != "skipped" ? "published" : record.State,
        Reason = record.Reason,
        Checks = record.Checks,
        Answered = record.Answered,
        By = record.Recorded.By,
        At = record.Recorded.At,
        DraftedBy = record.Drafted?.By,
        GateReason = offered?.Published?.Gate is { Failed: > 0 } gate ? gate.Reason : null,
        DraftedAt = record.Drafted?.At,
        AssignedTo = record.AssignedTo,
        NeedsLornetec = record.NeedsLornetec ? true : null,
        CheckedBy = record.Checked?.By,
        CheckedAt = record.Checked?.At,
    };
}
