using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using log4net;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The sample templates the service offers: one directory per template, a versions directory in it with one numbered
/// subdirectory per version, each version a template.json and the template.docx it describes, and a pack.json that says
/// what the pack is and which versions have been signed off.
///
/// A root that is missing the manifest offers nothing.
/// </summary>
public sealed class SeedPack
{
    /// <summary>The file that names the pack and lists what it contains, at the root of the seed root.</summary>
    public const string PackFile = "pack.json";

    private static readonly ILog Log = LogManager.GetLogger(typeof(SeedPack));

    /// <summary>The notice carried by sample content that has not been signed off.</summary>
    public const string SampleNotice = "Lornetec sample, not yet reviewed by a lawyer";

    /// <summary>
    /// Empty has no seeds, so Find gives nothing and every seed template gets the notice.
    /// </summary>
    public static SeedPack Empty { get; } = new(string.Empty, name: null, seeds: Array.Empty<SeedEntry>());

    private readonly string _root;

    private SeedPack(string root, string? name, IReadOnlyList<SeedEntry> seeds)
    {
        _root = root;
        Name = name;
        Seeds = seeds;
    }

    /// <summary>The pack's own name, as it says in the manifest.</summary>
    public string? Name { get; }

    public IReadOnlyList<SeedEntry> Seeds { get; }

    /// <summary>Whether a build of this channel offers only the templates the pack has signed off, rather than every version
    /// of every template, signed off or not.
    ///
    /// Alpha and dev see the lot; every other channel offers the signed-off ones and nothing else.</summary>
    public static bool SignedOffOnlyIn(string channel) =>
        channel is not ("alpha" or "dev");

    /// <summary>The sample notice for a seed template, or nothing when the template is not a seed or is the signed-off
    /// version of one.</summary>
    public string? NoticeFor(Template template)
    {
        var seed = template.Seed;
        // Only the exact signed-off version goes without the notice. Other versions of the same
        // seed still get it, as do seeds the pack does not list, including ones dropped by the
        // signed-off filter.
        if (seed is null || (Find(seed.Id) is { } entry && entry.SignOff is { SignedOff: true } signOff
            && entry.Version == seed.Version))
        {
            // A template that is not a seed, or the very version of one that was signed off, carries no notice.
            return null;
        }

        return SampleNotice;
    }

    public static SeedPack Load(string root, bool signedOffOnly)
    {
        var path = Path.Combine(root, PackFile);
        // A missing manifest is not treated as an error and is not logged.
        if (!File.Exists(path))
        {
            return Empty;
        }

        try
        {
            // A manifest that reads as null gives a pack with no name and no seeds. Seeds whose
            // ids TemplateId rejects are dropped without a word, and when signedOffOnly is set, so
            // are the ones not signed off.
            var file = JsonSerializer.Deserialize<SeedPackFile>(File.ReadAllText(path), CreateJson.Options);
            return new SeedPack(root, file?.Pack,
                (file?.Seeds ?? Array.Empty<SeedEntry>()).Where(seed => TemplateId.IsValid(seed.Id)
                    && (!signedOffOnly || seed.SignOff.SignedOff)).ToList());
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // Only JSON and IO failures become an empty pack. Any other exception reaches the
            // caller.
            Log.Warn($"Could not read the starter templates at {path}; none are offered.", exception);
            return Empty;
        }
    }

    /// <summary>
    /// Ids compare ordinally, and the first entry wins when the manifest repeats an id.
    /// </summary>
    public SeedEntry? Find(string id) => Seeds.FirstOrDefault(seed => seed.Id == id);

    /// <summary>One version of a seed template: its id and version come from where it sits, its directory is its own. Nothing
    /// when its files are missing or will not read.</summary>
    public Template? Version(string id, int version)
    {
        // The version is formatted with the invariant culture so the directory name does not
        // depend on the machine's culture.
        var directory = Path.Combine(_root, id, "versions", version.ToString(CultureInfo.InvariantCulture));
        var file = Path.Combine(directory, "template.json");
        // The id is checked before any file is read, and both files must exist: a template.json
        // without its template.docx is not offered.
        if (!TemplateId.IsValid(id) || !File.Exists(file) || !File.Exists(Path.Combine(directory, "template.docx")))
        {
            return null;
        }

        try
        {
            // Id, version and directory always come from where the files sit, overriding whatever
            // the JSON says.
            return JsonSerializer.Deserialize<Template>(File.ReadAllText(file), CreateJson.Options) is { } template
                ? template with { Id = id, Version = version, Directory = directory } : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            Log.Warn($"Could not read version {version} of the starter template {id}.", exception);
            return null;
        }
    }

    private sealed record SeedPackFile(string? Pack, IReadOnlyList<SeedEntry> Seeds);
}

/// <summary>One template in the seed pack, as the pack says it: id, name, what kind of template it is, a summary, which
/// version is current, its drafting options, notes and sign-off.</summary>
public sealed record SeedEntry
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Kind and Summary fall back to these defaults when the manifest leaves them out. Id, Name and
    /// Version must be present.
    /// </summary>
    public string Kind { get; init; } = "agreement";
    public string Summary { get; init; } = string.Empty;
    public required int Version { get; init; }
    /// <summary>The options this template's drafting asks for, as written. It is carried as text and not parsed here.</summary>
    public string? Basis { get; init; }

    /// <summary>What a person should know about the template.</summary>
    public string? Notes { get; init; }

    /// <summary>Whether this version of this template has been reviewed, and by whom.</summary>
    public SeedSignOff SignOff { get; init; } = new();
}
