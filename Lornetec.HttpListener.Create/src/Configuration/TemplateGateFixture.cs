using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// What a template must stamp from, recorded so a change cannot pass unnoticed: the matter and
/// the answers to stamp with, what the stamped words must contain, what they must not, which
/// regions still stand, and which offered clause each still-standing one took.
/// </summary>
/// <remarks>
/// The regions and the clauses make a fixture cover a template's branches rather than one path
/// through them. They are optional: a case that records neither does not check them.
/// </remarks>
public sealed record TemplateGateFixture
{
    /// <summary>
    /// ListAsync replaces this with the file's own name, so a name stored inside the file has no
    /// effect once listed.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>Which matter to stamp from; empty takes the system's first.</summary>
    public string Matter { get; init; } = "";

    /// <summary>The answers to stamp with, keyed by the stamped field's path; a field left out keeps its stored default.</summary>
    public IReadOnlyDictionary<string, string> Answers { get; init; } = new Dictionary<string, string>();

    /// <summary>Text the stamped words must contain, exactly as found.</summary>
    public IReadOnlyList<string> Expect { get; init; } = [];

    /// <summary>Text the stamped words must not contain, exactly as found — a mark left visible, or words a kept branch was to have replaced.</summary>
    public IReadOnlyList<string> Absent { get; init; } = [];

    /// <summary>The regions still standing after the stamp; empty when the case names none.</summary>
    public IReadOnlyList<string> Regions { get; init; } = [];

    /// <summary>For each clause choice still standing, the option it took.</summary>
    public IReadOnlyList<string> Clauses { get; init; } = [];

    /// <summary>Whether the stamped document must reopen cleanly; on by default.</summary>
    public bool OpensCleanly { get; init; } = true;
}

/// <summary>
/// A template's cases, kept in the library under the template's own folder.
/// </summary>
public static partial class TemplateGateFixtures
{
    /// <summary>Where a template's cases live, under its name.</summary>
    public const string Folder = "tests";

    /// <summary>
    /// A case file's extension. Listing matches it case-insensitively, but the name before it must
    /// still pass the lower-case name pattern.
    /// </summary>
    private const string Extension = ".json";

    /// <summary>
    /// This copies the shared options, then adds indentation for saved files and case-insensitive
    /// property names when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(Lornetec.HttpListener.Create.Models.CreateJson.Options)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Whether a file's name is one this library accepts as a case.</summary>
    public static bool IsValidName(string name) =>
        name is not null && NamePattern().IsMatch(name);

    /// <summary>
    /// One lower-case letter or digit, then up to 62 of those or hyphens, so 1 to 63 characters.
    /// For example, "nda-basic" passes, and "NDA" and "-x" fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9-]{0,62}$")]
    private static partial Regex NamePattern();

    /// <summary>A template's library-relative path for one of its cases.</summary>
    public static string PathOf(string templateId, string name) => $"{templateId}/{Folder}/{name}{Extension}";

    /// <summary>Every case a template has, in a stable order, in the library that holds it.</summary>
    public static async Task<IReadOnlyList<TemplateGateFixture>> ListAsync(
        LibraryTree tree, string templateId, CancellationToken cancellationToken)
    {
        // An invalid identity lists nothing. No path is built from a string that could hold a
        // slash or a dot.
        if (!TemplateId.IsValid(templateId))
            return [];
        var found = new List<TemplateGateFixture>();
        // A missing folder, which shows up as a null listing, reads as no cases.
        foreach (var item in await tree.ListAsync($"{templateId}/{Folder}", cancellationToken).ConfigureAwait(false)
                     ?? [])
        {
            // Folders, other extensions, bad names, unreadable files and files that don't parse
            // are all skipped silently, so one bad file never hides the rest.
            if (item.IsFolder
                || !item.Name.EndsWith(Extension, System.StringComparison.OrdinalIgnoreCase)
                || item.Name[..^Extension.Length] is not { } name
                || !IsValidName(name)
                || await tree.ReadAsync(item, cancellationToken).ConfigureAwait(false) is not { } bytes
                || Parse(bytes) is not { } fixture)
                continue;
            // The file name, not the stored Name, identifies the case.
            found.Add(fixture with { Name = name });
        }
        // Ordinal order keeps the result the same however the tree returns its items.
        return [.. found.OrderBy(fixture => fixture.Name, System.StringComparer.Ordinal)];
    }

    /// <summary>Saves a case under its template; saving one under an existing name replaces it.</summary>
    public static Task SaveAsync(
        ILibraryPublisher library, string templateId, TemplateGateFixture fixture, CancellationToken cancellationToken) =>
        library.WriteAsync(
            PathOf(templateId, fixture.Name), JsonSerializer.SerializeToUtf8Bytes(fixture, Json), cancellationToken);

    /// <summary>Removes a case by its name.</summary>
    public static Task DeleteAsync(
        ILibraryPublisher library, string templateId, string name, CancellationToken cancellationToken) =>
        library.DeleteAsync(PathOf(templateId, name), cancellationToken);

    /// <summary>The cases in a JSON array.</summary>
    public static IReadOnlyList<TemplateGateFixture> ParseList(string json) =>
        JsonSerializer.Deserialize<List<TemplateGateFixture>>(json, Json) ?? [];

    /// <summary>A case parsed from its file's bytes, or null when they do not hold one.</summary>
    public static TemplateGateFixture? Parse(byte[] bytes)
    {
        // Only malformed JSON is caught; other failures reach the caller.
        try
        {
            // A file holding just JSON null comes back as null too.
            return JsonSerializer.Deserialize<TemplateGateFixture>(bytes, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
