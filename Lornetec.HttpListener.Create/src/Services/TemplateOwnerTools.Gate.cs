using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// The ids worth listing: every published template, and any unpublished draft.
    /// </summary>
    private IEnumerable<string> TemplateIds(IReadOnlySet<string> drafts)
        => Folders(_templates.Root)
            .Where(id => _templates.Versions(id).Count > 0
                // Nothing new may start from a withdrawn template, so it is off the list.
                && TemplateLibrarySync.CurrentOf(Path.Combine(_templates.Root, id))?.Status != "withdrawn")
            .Union(drafts)
            .Order(StringComparer.Ordinal);

    /// <summary>
    /// The ids of the drafts in progress, read off disk: a draft is a folder under the drafts root holding its form,
    /// which is what makes it one, so nothing has to remember it. Folders whose names are not draft ids are not listed.
    /// </summary>
    private HashSet<string> DraftIds()
    {
        HashSet<string> ids = [];

        // A folder counts as a draft only with a valid id and its form present.
        foreach (string id in Folders(_systems.DraftsRoot).Where(id => TemplateId.IsValid(id) && File.Exists(DraftPath(id, DraftForm))))
        {
            ids.Add(id);
        }

        return ids;
    }

    private static IEnumerable<string> Folders(string root)
    {
        // A missing root lists nothing. Names GetFileName cannot give are dropped.
        return !Directory.Exists(root) ? [] : Directory.EnumerateDirectories(root).Select(Path.GetFileName).OfType<string>();
    }

    /// <summary>
    /// The newest saved version of a template, whatever it is or was meant to be.
    /// </summary>
    private Template? LatestVersion(string id)
    {
        IReadOnlyList<int> versions = _templates.Versions(id);

        // The last version listed is taken as the newest.
        return versions is { Count: > 0 } ? _templates.Find(id, versions[^1]) : null;
    }

    /// <summary>
    /// Why the clauses a template places and the ones the library offers do not agree, or null when they do.
    /// </summary>
    private string? MissingClauses(Template draft)
    {
        IReadOnlyList<string> missing = ClauseForm.Missing(draft, _templates);

        // Null and empty both mean nothing is missing, and then the library's own placement is
        // checked.
        return missing is null or { Count: 0 }
            ? ClausePositions.LibraryProblem(draft, _templates)
            : "it places " + string.Join(", ", missing.Select(clause => $"clause '{clause}'")) + ", which the library does not offer; publish the clause first";
    }

    /// <summary>The first reason a draft cannot be published yet, or null when there is none.</summary>
    private string? Check(string id, Template draft)
    {
        if (!File.Exists(DraftPath(id, DraftWordTemplate)))
        {
            return "there is no Word template yet: prepare one from a Word file";
        }

        // The draft is checked as the version it would become, pointed at its own folder so its
        // own files are the ones judged.
        if (TemplateRules.Problem(TemplatePublishing.NextVersion(draft, draft.Slots, LatestVersion(id)) with { Directory = DraftFolder(id) }) is { } gate)
        {
            return gate;
        }

        if (PlaceholderImporter.UnnamedQuestion(draft) is { } unnamed)
        {
            return $"the question \"{unnamed}\" still has the number the import gave it: name it on the Questions tab";
        }

        // The mapping is checked only once no clause is missing.
        if ((MissingClauses(draft) ?? ClauseForm.MappingProblem(draft, _templates)) is { } mapping)
        {
            return mapping;
        }

        if (BindingCatalogue.Refusal(Bindings.NewProblems(draft, LatestVersion(id))) is { } answerFrom)
        {
            return answerFrom;
        }

        // Gives the first companion that has a problem, or null when none has one.
        return draft.Companions.Select(declared => Companions.Check(_templates, draft, declared).Problem).FirstOrDefault(found => found is not null);
    }

    private Template? ReadDraftForm(string id)
    {
        // The id is checked before it is joined into a path.
        if (!TemplateId.IsValid(id) || !File.Exists(DraftPath(id, DraftForm))) { return null; }

        // A form that does not parse is treated like a missing one. Other read failures propagate.
        try { return JsonSerializer.Deserialize<Template>(AtomicFile.ReadAllText(DraftPath(id, DraftForm)), CreateJson.Options); }
        catch (JsonException) { return null; }
    }

    private string DraftFolder(string id) => Path.Combine(_systems.DraftsRoot, id);
    private string DraftPath(string id, string file) => Path.Combine(DraftFolder(id), file);

    /// <summary>How this template library is named to the people using it, for the records about it.</summary>
    public string? LibraryName
    {
        get;
        set;
    }

    /// <summary>One record about the part of the library behind this tool.</summary>
    private void Logged(string what, string kind, string id, int? version, string? action = null)
        => FirmLog.Record(new FirmLogEntry(what, FirmLogEvents.KindOf(kind), id, version) { Action = action, Library = LibraryName });

    /// <summary>
    /// An id that is not a Guid never matches. When the library has no identity, only the primary
    /// library claims documents.
    /// </summary>
    private bool OfThisLibrary(string? libraryId) => !string.IsNullOrWhiteSpace(libraryId)
        ? Guid.TryParse(libraryId, out Guid parsed) && (_templates.Identity is { } identity ? identity.LibraryId == parsed : PrimaryLibrary)
        // A library that never named itself means the one there always was: every document made there before
        // it had one, and until it does, this is still it.
        : PrimaryLibrary;

    /// <summary>Told which template was just tested, so a host showing the work can watch the check happen.</summary>
    public event Action<TemplateGateRun>? Gated;

    /// <summary>
    /// The tests a template keeps in the library, which are what its check is as good as.
    /// </summary>
    /// <exception cref="OwnerToolsRefusedException"><i>library-unavailable</i>.</exception>
    public async Task<IReadOnlyList<TemplateGateFixture>> FixturesAsync(string id, CancellationToken cancellationToken)
    {
        RequireTemplateId(id);

        return await StoredFixturesAsync(
                Publisher("This computer has no template library, which is where a template's tests are kept."),
                id, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<TemplateGateFixture>> StoredFixturesAsync(ILibraryPublisher publisher, string id, CancellationToken cancellationToken)
    {
        using LibraryTree? tree = await LibraryAsks(() => publisher.TreeAsync(cancellationToken)).ConfigureAwait(false);

        // When no tree comes back, the template is treated as having no tests.
        return tree is null
            ? []
            : await LibraryAsks(() => TemplateGateFixtures.ListAsync(tree, id, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves one test, and answers with the full set so the page reloads from the same place the others do.
    /// </summary>
    /// <exception cref="OwnerToolsRefusedException"><i>library-unavailable</i> or <i>invalid</i>.</exception>
    public async Task<IReadOnlyList<TemplateGateFixture>> SaveFixtureAsync(string id, TemplateGateFixture fixture, CancellationToken cancellationToken)
    {
        RequireTemplateId(id);

        // The name is checked before the library is touched.
        if (!TemplateGateFixtures.IsValidName(fixture.Name))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "fixtureNameInvalid",
                "A test's name is lower-case letters, digits and hyphens, starting with a letter or digit, up to 63 of them.");
        }

        ILibraryPublisher publisher = Publisher("This computer has no template library, which is where a template's tests are kept.");

        // A whitespace-only matter means no matter.
        TemplateGateFixture tidy = fixture with
        {
            Matter = string.IsNullOrWhiteSpace(fixture.Matter) ? null : fixture.Matter.Trim(),
            Answers = (fixture.Answers ?? new Dictionary<string, string?>()).Where(answer => answer.Value is not null).ToDictionary(answer => answer.Key, answer => answer.Value!, StringComparer.Ordinal),
            Expect = NormalizeLines(fixture.Expect),
            Absent = NormalizeLines(fixture.Absent),
            Regions = NormalizeLines(fixture.Regions),
            Clauses = NormalizeLines(fixture.Clauses)
        };

        await LibraryAsks(async () =>
        {
            await TemplateGateFixtures.SaveAsync(publisher, id, tidy, cancellationToken).ConfigureAwait(false);

            return true;
        }).ConfigureAwait(false);

        // The returned list is read back from the library, not built from what was sent.
        TestsChanged(id);
        return await FixturesAsync(id, cancellationToken).ConfigureAwait(false);
    }

    /// <param name="name">The test, from the fixtures it came back with.</param>
    /// <exception cref="OwnerToolsRefusedException"><i>library-unavailable</i> or <i>invalid</i>.</exception>
    public async Task<IReadOnlyList<TemplateGateFixture>> DeleteFixtureAsync(string id, string name, CancellationToken cancellationToken)
    {
        RequireTemplateId(id);

        if (!TemplateGateFixtures.IsValidName(name))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "fixtureNameInvalid", $"'{name}' is not a test's name.");
        }

        ILibraryPublisher publisher = Publisher("This computer has no template library, which is where a template's tests are kept.");

        await LibraryAsks(async () =>
        {
            await TemplateGateFixtures.DeleteAsync(publisher, id, name, cancellationToken).ConfigureAwait(false);

            return true;
        }).ConfigureAwait(false);

        TestsChanged(id);
        return await FixturesAsync(id, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TemplateGateResult> RunGateAsync(Template tested, CancellationToken cancellationToken)
    {
        ILibraryPublisher? publisher = _systems.Publisher;

        // Without an available library, the gate runs with no tests instead of failing.
        IReadOnlyList<TemplateGateFixture> fixtures = publisher is { IsAvailable: true }
            ? await StoredFixturesAsync(publisher, tested.Id, cancellationToken).ConfigureAwait(false)
            : [];

        // Only documents from earlier versions of this template in this library count, and
        // companion documents are left out.
        List<DocumentRecord> records = _systems.Documents.List()
            .Where(record => record.TemplateId == tested.Id
                && OfThisLibrary(record.LibraryId)
                && record.TemplateVersion < tested.Version
                && record.CompanionOf is null)
            .ToList();

        string key = GateKey(tested, fixtures, records);
        using (_gateLock.EnterScope())
        {
            // A result is reused only for the same key and while it is younger than GateKept. The
            // lock covers only reading and writing the last result, so two runs with the same key
            // can both run the gate, and the one that finishes last is kept.
            if (_lastGate is (var lastKey, var run, var lastResult) && lastKey == key && _clock.GetUtcNow() - run < GateKept)
            {
                return lastResult;
            }
        }

        TemplateGateReplayPlan plan = await ReplayPlanAsync(tested, records, fixtures.Count, cancellationToken).ConfigureAwait(false);
        DateTimeOffset tried = _clock.GetLocalNow();
        TemplateGate gate = new(_templates, tried, Prefilled);
        // The gate runs on the thread pool. The token only stops it from starting, not once it is
        // running.
        TemplateGateResult result = await Task.Run(() => gate.Run(tested, fixtures, plan), cancellationToken).ConfigureAwait(false);
        using (_gateLock.EnterScope())
        {
            _lastGate = (key, _clock.GetUtcNow(), result);
        }

        return result;
    }

    public IReadOnlyDictionary<string, string> MatterAnswers(string id, string? matterId)
    {
        Template form = ReadDraftForm(id) ?? LatestVersion(id)
            ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound", $"There is no draft or published version of '{id}' to try.");

        // The answers the template gives without a matter, subtracted out so only the matter's contribution survives.
        IReadOnlyDictionary<string, string> without = Prefilled(form, null);
        // Only answers the matter adds or changes are kept. A field the matter leaves as the
        // template has it is dropped.
        return Prefilled(form, matterId)
            .Where(answer => without.GetValueOrDefault(answer.Key) != answer.Value)
            .ToDictionary(answer => answer.Key, answer => answer.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// The answers a form is prefilled with for a matter, keyed by field: where a field is answered more than once,
    /// the last answer is kept.
    /// </summary>
    private IReadOnlyDictionary<string, string> Prefilled(Template form, string? matterId)
    {
        Prefill prefill = new(
            _systems.Directory,
            _systems.Matters,
            _clock,
            Bindings.Resolvers,
            _settings is null ? null : FirmCulture.From(_settings),
            _settings?.Firm?.PartyRoles);

        // Answers within a field keep their prefill order, so Last takes the one given last.
        return prefill.For(form, matterId).Answers
            .GroupBy(answer => answer.FieldId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// What the gate replays: the newest documents made from earlier versions, read back from where they were filed,
    /// and the versions to replay on the template's tests or typical answers, with a note saying which.
    /// </summary>
    private async Task<TemplateGateReplayPlan> ReplayPlanAsync(Template tested, List<DocumentRecord> records, int fixtures, CancellationToken cancellationToken)
    {
        // Max over an empty sequence of int? gives null, which is how a first version is told
        // apart.
        int? previous = _templates.Versions(tested.Id).Where(version => version < tested.Version).Select(version => (int?)version).Max();
        if (previous is null)
        {
            return new([], [], "This is the first version, so there is nothing to update.");
        }

        // Reading filed documents back may be slow, so the reads share one budget and are abandoned rather than
        // waited on past it.
        List<TemplateGateReplayDocument> documents = [];
        int unread = 0;
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(ReplayReadBudget);

        // Newest first and a bounded handful, and only those filed where the document store can read them back.
        List<DocumentRecord> replayable = records
            .Where(record => record.FiledLocator is { Length: > 0 } locator && _systems.Dms.Owns(locator))
            .OrderByDescending(record => record.CreatedOn)
            .Take(8)
            .ToList();

        foreach (DocumentRecord record in replayable)
        {
            try
            {
                DocumentPartContent? part = DocumentPart.FromDocx(await _systems.Dms.ReadAsync(record.FiledLocator!, budget.Token).ConfigureAwait(false));
                // A document from another template or library, or from this or a later version, is
                // counted as unread rather than replayed.
                if (part is not null && part.TemplateId == tested.Id && OfThisLibrary(part.LibraryId) && part.TemplateVersion < tested.Version)
                {
                    documents.Add(new(record.FiledName ?? $"Made {record.CreatedOn.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)}", part));
                }
                else
                {
                    unread++;
                }
            }
            catch (Exception cannotRead) when (!cancellationToken.IsCancellationRequested && cannotRead is not OutOfMemoryException)
            {
                unread++;
            }
        }

        // A record carries no answers, so the versions whose documents were not read back are replayed on the
        // template's tests or typical answers instead.
        HashSet<int> replayed = documents.Select(document => document.Part.TemplateVersion).ToHashSet();
        // Example: records from versions 2, 3 and 5, version 5 read back, previous version 6: 2, 3
        // and 6 remain, those still in the library are kept, and the newest three, 6, 3 and 2, are
        // replayed. The previous version is always added, so it is replayed even when no document
        // was made from it.
        List<int> typical = records.Select(record => record.TemplateVersion).Where(version => !replayed.Contains(version)).Append(previous.Value)
            .Distinct().Where(version => _templates.Find(tested.Id, version) is not null).OrderDescending().Take(3).ToList();

        return new(documents, typical, ReplayNote(records, documents.Count, unread, typical, fixtures > 0));
    }

    /// <summary>
    /// Says what the replay did, in full, because a person is about to click publish on the strength of it and a check
    /// that quietly checked nothing is worse than no check at all.
    /// </summary>
    private static string ReplayNote(List<DocumentRecord> records, int read, int unread, List<int> versions, bool hasFixtures)
    {
        string answers = versions.Count == 0 ? "" : $"{Versions(versions)} {(versions.Count == 1 ? "was" : "were")} replayed on {(hasFixtures ? "this template's tests" : "typical answers, as it has no tests")}";

        if (records.Count == 0)
        {
            return $"No document was made on this computer from an earlier version, so {answers}.";
        }

        List<int> made = records.Select(record => record.TemplateVersion).Distinct().Order().ToList();
        // Example: three records from versions 1, 2 and 2 give "3 documents were made on this
        // computer from versions 1 and 2."
        StringBuilder note = new($"{(records.Count == 1 ? "1 document was" : $"{records.Count.ToString(CultureInfo.InvariantCulture)} documents were")} made on this computer from {Versions(made)}. ");

        if (read > 0)
        {
            note.Append(CultureInfo.InvariantCulture, $"{read} read back from where {(read == 1 ? "it was" : "they were")} filed and their answers updated. ");
        }

        // This covers documents that were never filed, that could not be read back, and those past
        // the newest eight.
        if (records.Count > read)
        {
            // The {8} must match the Take(8) above, or the note misstates how many documents were
            // tried.
            note.Append(CultureInfo.InvariantCulture, $"Records keep no answers, so {(records.Count - read == 1 ? "1 document" : $"{records.Count - read} documents")} not filed{(unread > 0 ? ", or not read back," : "")} or past the newest {8} could not have their answers updated");

            note.Append(versions.Count > 0 ? $"; {answers} instead." : ".");
        }
        else if (versions.Count > 0)
        {
            note.Append(CultureInfo.InvariantCulture, $"Also, {answers}.");
        }

        // Trim drops the trailing space left after the last sentence when nothing follows it.
        return note.ToString().Trim();
    }

    /// <summary>
    /// Example: [1, 2, 4] gives "versions 1, 2 and 4".
    /// </summary>
    private static string Versions(IReadOnlyList<int> versions)
        => versions.Count == 1
            ? $"version {versions[0].ToString(CultureInfo.InvariantCulture)}"
            : "versions " + string.Join(", ", versions.SkipLast(1).Select(version => version.ToString(CultureInfo.InvariantCulture))) + " and " + versions[^1].ToString(CultureInfo.InvariantCulture);

    private string GateKey(Template tested, IReadOnlyList<TemplateGateFixture> fixtures, List<DocumentRecord> records)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Published is cleared so that stamping it alone does not change the key. The Word file,
        // the tests, the latest version of every template, this template's versions and the
        // records all feed the key, so a change to any of them forces a fresh run.
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(tested with { Published = null }, CreateJson.Options));
        // A missing Word file hashes as no bytes.
        hash.AppendData(File.Exists(tested.WordTemplatePath) ? File.ReadAllBytes(tested.WordTemplatePath) : []);
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(fixtures, CreateJson.Options));
        hash.AppendData(Encoding.UTF8.GetBytes(string.Join(';', _templates.Ids.Select(id => $"{id}:{_templates.Find(id)?.Version}")) + "|" + string.Join(',', _templates.Versions(tested.Id)) + "|" + string.Join(',', records.Select(record => $"{record.DocId}:{record.TemplateVersion}:{record.FiledLocator}"))));

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Where drafts are uploaded to the library, when there is one.</summary>
    public LibraryDraftUploads? DraftUploads { get;
        set; }
}
