using System.IO;

using DocumentFormat.OpenXml.Packaging;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <param name="From">The version the document was filled from.</param>
/// <param name="Newest">The newest.</param>
/// <param name="NotNewestBecause">
/// Why the newest cannot be had, <see langword="null"/> when it can.
/// </param>
/// <param name="NotInThisDocument">
/// The parts of the version chosen that this document cannot say, as
/// questions.
/// </param>
public sealed class RefillVersion
{
    public required Template Template { get; init; }
    public required IReadOnlyDictionary<string, string> Answers { get; init; }
    public required int From { get; init; }
    public required int Newest { get; init; }
    public string? NotNewestBecause { get; init; }
    public required IReadOnlyList<string> NotInThisDocument { get; init; }
}

/// <summary>
/// The template version a document can be refilled against, and the answers it
/// would be filled with.
///
/// Refilling always takes a document to a version at least as new as the one it
/// was filled from. Two rules sharpen that to the newest version that will take:
/// a version that cannot place this document's answers - one of its slots has no
/// place in the template, or it asks it as a choice now and the answer is not one
/// of its options - is passed over in favour of an older one, and the answers are
/// carried from the older version forward, a version at a time, renames and
/// remapped values and all. The reason the newest is passed over is kept, so a
/// chooser is never told of a newer version without being told it cannot be had.
/// </summary>
public static class TemplateVersions
{
    /// <summary>
    /// The version to refill a document against, with the answers carried
    /// forward to it. Null when no version places them: the newest could not,
    /// and its reason is carried by whoever turns this away.
    /// </summary>
    public static RefillVersion? ForRefill(
        ITemplateLibrary library,
        string templateId,
        int from,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyCollection<string> documentSlots,
        DocumentRegions? documentRegions = null)
    {
        // Clause slots are placed by the region that holds them, and held by the
        // template while that region exists; one whose region was dropped holds
        // nothing, and is named in NotInThisDocument through the region that
        // vanished.
        documentSlots = [.. documentSlots.Where((path) => !LogicPath.IsClauseSlot(path)).Select((path) => LogicPath.Split(path).Item1).Distinct(StringComparer.Ordinal)];
        var regions = documentRegions ?? DocumentRegions.None;
        // This includes the document's own version, so it is the last fallback. Newest first, so
        // the first version that takes is returned.
        var newer = library.Versions(templateId).Where((version) => version >= from).OrderDescending().ToList();
        if (newer.Count == 0)
            return null;

        string? newest = null;

        foreach (var version in newer)
        {
            var template = library.Find(templateId, version)!;
            // Answers are carried afresh from the document's own version for each candidate, never
            // from the previously tried one.
            var carried = Migrate(library, templateId, from, version, answers);
            // Regions are checked only once slots and choices pass.
            var refusal = Refusal(template, carried, documentSlots) ?? RegionRefusal(template, regions);
            if (refusal is null)
            {
                // Newest is the newest listed version even when it is the one taken;
                // NotNewestBecause is then null.
                return new RefillVersion
                {
                    Template = template,
                    Answers = carried,
                    From = from,
                    Newest = newer[0],
                    NotNewestBecause = newest,
                    NotInThisDocument = NotInDocument(template, documentSlots, regions, carried)
                };
            }

            // The ??= keeps only the first refusal, which is the newest version's. A version found
            // later can therefore say why the newest was passed over.
            newest ??= $"version {version} {refusal}";
        }

        return null;
    }

    /// <summary>
    /// The answers as carried from one version forward to another: every rename
    /// of the versions between, in list items too, and every value mapping a
    /// version declares for answers older than it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Migrate(
        ITemplateLibrary library,
        string templateId,
        int from,
        int to,
        IReadOnlyDictionary<string, string> answers)
    {
        // A copy, so the caller's answers are never changed.
        var carried = new Dictionary<string, string>(answers, StringComparer.Ordinal);
        // Each version's renames apply to the ids left by those the library lists before it.
        foreach (var version in library.Versions(templateId).Where((version) => version > from && version <= to))
        {
            var template = library.Find(templateId, version)!;

            foreach (var field in template.Fields)
            {
                foreach (var previous in field.PreviousIds)
                {
                    // Remove then TryAdd keeps an answer the new id already has and drops the old
                    // one. For example, {a:"x", b:"y"}, where b was a, becomes {b:"y"}.
                    if (carried.Remove(previous, out var moved))
                        carried.TryAdd(field.Id, moved);
                }
            }

            // Only lists whose item fields were renamed are rewritten; an empty or whitespace
            // answer is left as it is.
            foreach (var list in template.Fields.Where((field) => field.Type == "list" && field.Fields.Any((item) => item.PreviousIds.Count > 0)))
            {
                if (!carried.TryGetValue(list.Id, out var value) || string.IsNullOrWhiteSpace(value))
                    continue;

                // Each item's values are renamed by the list's own item fields.
                carried[list.Id] = ListAnswers.ToAnswer(ListAnswers.Items(value).Select((item) => item with { Values = Renamed(item.Values, list.Fields) }));
            }

            // A mapping applies only to documents older than Before. With Before 3, a document
            // from version 2 is mapped and one from version 3 is not. Values absent from Map pass
            // through unchanged.
            foreach (var migration in template.Migrations.Where((migration) => from < migration.Before))
            {
                if (carried.TryGetValue(migration.Field, out var value)
                    && migration.Map.TryGetValue(value, out var mapped))
                {
                    // A value mapped here can be mapped again by a later version's migration.
                    carried[migration.Field] = mapped;
                }
            }
        }

        return carried;
    }

    private static Dictionary<string, string?> Renamed(
        IReadOnlyDictionary<string, string?> values,
        IReadOnlyList<TemplateField> fields)
    {
        var carried = new Dictionary<string, string?>(values, StringComparer.Ordinal);
        foreach (var field in fields)
        {
            foreach (var previous in field.PreviousIds)
            {
                if (carried.Remove(previous, out var moved))
                    carried.TryAdd(field.Id, moved);
            }
        }

        return carried;
    }

    /// <summary>
    /// What a template lacks to place a document's regions: a paragraph region
    /// it does not have is a part of the document left as it was. Clause
    /// regions are not refused.
    /// </summary>
    private static string? RegionRefusal(Template template, DocumentRegions regions)
    {
        foreach (var region in regions.Paths
            .Where((path) => !LogicPath.IsClause(path))
            .Select((path) => LogicPath.Split(path).Item1)
            .Distinct(StringComparer.Ordinal))
        {
            // Likewise, a retired region is no reason to refuse.
            if (!template.Regions.ContainsKey(region)
                && !template.Retired.Regions.Contains(region))
            {
                return $"has no place for this document's region '{region}'";
            }
        }

        return null;
    }

    /// <summary>
    /// What of a template this document cannot say, as questions: its slots the
    /// document lacks outside every region, and its regions whose paragraphs are
    /// missing and that would be asked with these answers.
    /// </summary>
    private static IReadOnlyList<string> NotInDocument(
        Template template,
        IReadOnlyCollection<string> documentSlots,
        DocumentRegions regions,
        IReadOnlyDictionary<string, string> answers)
    {
        IReadOnlyDictionary<string, IReadOnlyList<string>> slotWithin = new Dictionary<string, IReadOnlyList<string>>();
        IReadOnlyDictionary<string, IReadOnlyList<string>> regionWithin = new Dictionary<string, IReadOnlyList<string>>();
        IReadOnlyDictionary<string, string> runs = new Dictionary<string, string>();
        // Only a template with regions is opened. Without the layout every slot counts as outside
        // every region.
        if (template.Regions.Count > 0)
            (slotWithin, regionWithin, runs) = Layout(template);

        // The regions the document holds, by the run each belongs to; a template
        // region whose run is not among them is missing.
        var heldRuns = regions.Paths.Select((path) => LogicPath.Split(path).Item1)
            .Select((id) => runs.GetValueOrDefault(id, id))
            .Concat(regions.AnchoredRuns.Select((run) => LogicPath.Split(run).Item1))
            .ToHashSet(StringComparer.Ordinal);
        // A region counts as held if any region of its run is held; an id outside every run is its
        // own run.
        var missing = template.Regions.Keys
            .Where((id) => !heldRuns.Contains(runs.GetValueOrDefault(id, id)))
            .ToHashSet(StringComparer.Ordinal);
        var scope = new AnswerScope(template, Conditions.Asked(template, answers));

        // A missing region nested in another missing region is named through the outer one. A
        // repeating region counts only when its list has items, and a clause region only when a
        // clause is chosen.
        var missingRegions = template.Regions
            .Where((region) => missing.Contains(region.Key)
                && !(regionWithin.GetValueOrDefault(region.Key) ?? []).Any(missing.Contains))
            .Where((region) => region.Value.When is null || Conditions.Holds(region.Value.When, scope))
            .Where((region) => region.Value.Repeat is { } repeat
                ? ListAnswers.Items(scope.Answer(repeat)).Count > 0
                : region.Value.Clauses is not { } clauses
                    || ListAnswers.Chosen(scope.Answer(clauses)).Count > 0)
            .Select((region) => region.Value.Description ?? Humanised(region.Key));
        // A slot within a region is named through its region; only one outside
        // every region is named itself.
        var missingSlots = template.Slots
            .Where((slot) => !documentSlots.Contains(slot.Key)
                && !(slotWithin.GetValueOrDefault(slot.Key) is { Count: > 0 }))
            .Select((slot) => ListAnswers.AnyField(template, slot.Value.Field)?.Label ?? slot.Value.Field);
        // Two slots of one field would otherwise name its label twice.
        return [.. missingSlots.Concat(missingRegions).Distinct()];
    }

    /// <summary>
    /// A region's id as a reader would say it: its first letter upper case,
    /// dashes as spaces.
    /// </summary>
    internal static string Humanised(string regionId)
        => regionId.Length == 0
            ? regionId
            : char.ToUpperInvariant(regionId[0]) + regionId[1..].Replace('-', ' ');

    /// <summary>Where every slot and region of a template is, in its own XML.</summary>
    private static (IReadOnlyDictionary<string, IReadOnlyList<string>> SlotWithin, IReadOnlyDictionary<string, IReadOnlyList<string>> RegionWithin, IReadOnlyDictionary<string, string> Runs) Layout(Template template)
    {
        try
        {
            using var package = WordprocessingDocument.Open(template.WordTemplatePath, false, WordFile.Settings);
            var laid = TemplateLayout.Read(package);
            return (laid.SlotWithin, laid.Regions.Where((region) => region.TemplateId == template.Id).GroupBy((region) => region.Path).ToDictionary((group) => group.Key, (group) => group.First().Within, StringComparer.Ordinal), DocumentAssembly.RunsOf(package.MainDocumentPart!.Document!.Body!, template));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException || WordFile.Unreadable(ex))
        {
            // An unreadable or inaccessible template gives an empty layout rather than an
            // exception, so its regions are judged one by one.
            return (new Dictionary<string, IReadOnlyList<string>>(), new Dictionary<string, IReadOnlyList<string>>(), new Dictionary<string, string>());
        }
    }

    /// <summary>What is wrong with refilling a template with these answers, or null when nothing is.</summary>
    private static string? Refusal(
        Template template,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyCollection<string> documentSlots)
    {
        // Checked first, so such a version is refused whatever the answers.
        if (template.NeedsNewerCreate is not null)
            return $"needs a newer Lornetec Create (it is format {template.Schema})";

        foreach (var path in documentSlots)
        {
            // A slot the template retired never refuses a version.
            if (template.Retired.Slots.Contains(path))
                continue;

            if (!template.Slots.TryGetValue(path, out var key) || ListAnswers.AnyField(template, key.Field) is not { } field)
                return $"has no place for this document's slot '{path}'";

            // An empty answer passes. Codes are compared ordinally and case-sensitively.
            if (field.Type == "enum"
                && answers.TryGetValue(field.Id, out var asked) && !string.IsNullOrEmpty(asked)
                && field.Options.All((option) => option.Code != asked))
            {
                return $"asks {field.Label} as a choice, and this document's answer is not one of them";
            }
        }

        return null;
    }
}
