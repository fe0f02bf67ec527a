using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The onboarding "template gate": what is added is run through every reading
/// a person in hurry would trust, and the answer is one list of what held up
/// and what did not.
/// </summary>
public sealed class TemplateGate
{
    private readonly ITemplateLibrary _library;
    private readonly DateTimeOffset _made;
    private readonly Func<Template, string, IReadOnlyDictionary<string, string>>? _prefill;

    public TemplateGate(
        ITemplateLibrary library,
        DateTimeOffset made,
        Func<Template, string, IReadOnlyDictionary<string, string>>? prefill = null)
    {
        _library = library;
        _made = made;
        _prefill = prefill;
    }

    /// <summary>
    /// Runs the gate over a version that has been added: its own Word file, each
    /// preview row, every edge of its form, each filed document and the replay
    /// of each earlier version.
    /// </summary>
    public TemplateGateResult Run(
        Template version,
        IReadOnlyList<TemplateGateFixture> fixtures,
        TemplateGateReplayPlan replay)
    {
        var stopwatch = Stopwatch.StartNew();
        // The keys of the template's own errors are passed to every opens check below, so a made
        // document is not failed for what the uploaded file already carries.
        var (template, accepted) = WordTemplate(version);
        // Lookups made through this view see the added version as if it were already filed, so
        // refills can land on it.
        var withVersion = new WithVersion(_library, version);

        var effective = ClauseForm.Effective(version, _library);
        // Typical answers are taken through the view, so questions of the added version are
        // included.
        var typical = TemplateGateEdges.Typical(version, withVersion);
        var edges = TemplateGateEdges.For(effective, typical);
        // At most five fixtures are replayed against each earlier version. With no fixtures the
        // list holds a single null, so each earlier version still gets one replay on its typical
        // answers. With 8 fixtures, each version gets 5 replays.
        var replayFixtures = fixtures
            .Take(5)
            .Select(fixture => fixture)
            .DefaultIfEmpty(null)
            .ToList();

        // Every row is made from a document of its own and read once it is made,
        // so they share nothing and finish in whatever order the CPU hands them
        // out. The list fixes what each slot holds; which thread fills it is all
        // that is left to the scheduler.
        var work = new List<Func<TemplateGateRow>>();
        work.AddRange(fixtures.Select<TemplateGateFixture, Func<TemplateGateRow>>(fixture => () => Fixture(version, fixture, accepted)));
        work.AddRange(edges.Cases.Select<TemplateEdgeCase, Func<TemplateGateRow>>(edge => () => Edge(version, edge, accepted)));
        work.AddRange(replay.Documents.Select<TemplateGateReplayDocument, Func<TemplateGateRow>>(
            document => () => Replay(withVersion, version, document, accepted)));
        // Only versions older than the added one that the library still finds are replayed, one
        // row per entry of replayFixtures. Three earlier versions and two fixtures make six rows.
        work.AddRange(replay.Versions
            .Where(from => from < version.Version && _library.Find(version.Id, from) is not null)
            .SelectMany(from => replayFixtures.Select(fixture => (Func<TemplateGateRow>)(() =>
                Replay(withVersion, version, from, fixture, accepted)))));

        var rows = new TemplateGateRow[work.Count];
        // Each delegate writes only its own slot of rows, so the array keeps the order of work
        // whatever thread finishes first. Parallelism is half the processors but never below one:
        // 8 processors run 4 rows at once, 1 processor runs 1.
        Parallel.For(0, work.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
        }, index => rows[index] = work[index]());

        // The template row always comes first, followed by the rows in work order. Replayed counts
        // every replay row, including filed documents and failed refills.
        var result = new TemplateGateResult
        {
            TemplateId = version.Id,
            Version = version.Version,
            Rows = [template, .. rows],
            Fixtures = fixtures.Count,
            Edges = edges.Cases.Count,
            EdgesLeftOut = edges.LeftOut,
            Replayed = rows.Count(row => row.Kind == "replay"),
            Replay = replay.Note,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
        };

        return result;
    }

    /// <summary>
    /// The first check: the Word file citizen uploaded reads at all.
    /// </summary>
    /// <remarks>
    /// The keys of its errors are returned with the row, so a document made
    /// from it is not failed again for what the template itself already carries.
    /// </remarks>
    public static (TemplateGateRow Row, IReadOnlySet<string> Keys) WordTemplate(Template version)
    {
        IReadOnlyList<TemplateGateValidation.Error> errors;
        try
        {
            // A missing or locked file throws IOException. It is reported as a failed row instead
            // of ending the run.
            errors = TemplateGateValidation.Errors(File.ReadAllBytes(version.WordTemplatePath));
        }
        catch (Exception exception) when (exception is IOException || WordFile.Unreadable(exception))
        {
            // A file that does not read is what the gate is there to say rather
            // than to fail on.
            var problem = new TemplateGateProblem(
                "opens",
                "The Word template does not read: " + exception.Message);

            // An unreadable template returns an empty key set, so every error found later in a
            // made document counts.
            return (new TemplateGateRow
                    {
                        Id = "template",
                        Kind = "template",
                        Subject = "The Word template",
                        Opens = "fail",
                        Problems = [problem],
                    },
                new HashSet<string>());
        }

        var row = new TemplateGateRow
        {
            Id = "template",
            Kind = "template",
            Subject = "The Word template",
            Detail = "As added, before any answers.",
            Opens = errors.Count == 0 ? "pass" : "fail",
            Problems = [.. TemplateGateValidation.Plain(errors)
                .Select(message => new TemplateGateProblem("opens", message))],
        };

        // Error keys are kept even when the template fails, so documents made from it report only
        // errors beyond the template's.
        return (row, errors.Select(error => error.Key).ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// One preview row: the answers a person typed, the document they produce,
    /// and whether what came out is what was expected of it.
    /// </summary>
    public TemplateGateRow Fixture(
        Template version,
        TemplateGateFixture fixture,
        IReadOnlySet<string> accepted)
    {
        var row = new TemplateGateRow
        {
            Id = "fixture:" + fixture.Name,
            Kind = "fixture",
            Subject = fixture.Name,
            Detail = Describe(fixture),
        };

        // Answers are prefilled from the fixture's matter when there is a
        // prefill. An explicit answer always wins.
        var effective = ClauseForm.Effective(version, _library);
        // The prefill is copied into a new ordinal dictionary, so explicit answers written next
        // never change the prefill's own result.
        var answersFor = new Dictionary<string, string>(
            _prefill?.Invoke(effective, fixture.Matter)
                ?? new Dictionary<string, string>(),
            StringComparer.Ordinal);
        // Explicit answers are applied after the prefill and overwrite it key by key.
        foreach (var (field, answer) in fixture.Answers) answersFor[field] = answer;

        // The rules the person filling the form can see: a document the
        // service will not make is a row that is not made.
        var answerProblems = AnswerChecks.Problems(effective, answersFor);
        // A document the form would refuse is never made, so expectations and opening are not
        // checked for it.
        if (answerProblems.Count > 0)
            return Failed(
                row, check: "made",
                answerProblems.Select(problem => problem.Label + ": " + problem.Message).ToList());

        var made = Make(version, answersFor, fixture.Matter);
        if (made.Document is not { } document)
            return Failed(row, check: "made", [made.Failure!]);

        // Notes from assembling the document count as made failures.
        var problems = new List<TemplateGateProblem>(
            document.Assembly.Notes.Select(note => new TemplateGateProblem("made", note)));

        // Paragraphs are joined with "|", so an expectation matches across two paragraphs only if
        // it contains that bar itself. Matching is ordinal and case-sensitive.
        var text = BodyText(document.Docx);
        problems.AddRange(fixture.Expect
            .Where(expected => !text.Contains(expected, StringComparison.Ordinal))
            .Select(expected => Expected("It does not say “" + expected + "”.")));
        problems.AddRange(fixture.Absent
            .Where(absent => text.Contains(absent, StringComparison.Ordinal))
            .Select(absent => Expected("It says “" + absent + "”, which it should not.")));

        var laid = document.Assembly.Regions
            .Select(region => region.RegionId)
            .ToHashSet(StringComparer.Ordinal);
        problems.AddRange(fixture.Regions
            .Where(region => !laid.Contains(region))
            .Select(region => Expected("It leaves out the region “" + RegionName(version, region) + "”.")));

        // Every clause or group of clauses that was placed, by its key.
        var placed = document.Assembly.Clauses.Keys
            .Concat(document.Assembly.Blocks.Keys)
            .ToHashSet(StringComparer.Ordinal);
        // A clause that is not in the library is named by its key.
        problems.AddRange(fixture.Clauses
            .Where(clause => !placed.Contains(clause))
            .Select(clause => Expected("It does not place the clause “"
                + (_library.Find(clause)?.Name ?? clause) + "”.")));
        // Required questions that were answered but print nothing fail what was expected.
        problems.AddRange(Unprinted(effective, document, answersFor));

        // Whether it opens is checked only where the fixture asks for it.
        var opening = fixture.OpensCleanly ? Opens(document.Docx, accepted) : null;
        if (opening is not null) problems.AddRange(opening);

        return row with
        {
            Made = Outcome(problems, "made"),
            Expected = Outcome(problems, "expected"),
            Opens = opening is null ? "skip" : Outcome(problems, "opens"),
            Problems = problems,
        };
    }

    /// <summary>
    /// One edge of the form: the document made from the edge's answers, and
    /// whether each answered question prints what was typed.
    /// </summary>
    public TemplateGateRow Edge(
        Template version,
        TemplateEdgeCase edge,
        IReadOnlySet<string> accepted)
    {
        var row = new TemplateGateRow
        {
            Id = "edge:" + edge.Id,
            Kind = "edge",
            Subject = edge.Subject,
            Detail = edge.Detail,
        };

        // The same answers check the wizard preview runs over a fixture: an
        // amount the form does not take, or one typed where the form offers a
        // choice, is one no one will submit, so it is reported rather than
        // made and stopping nothing.
        var effective = ClauseForm.Effective(version, _library);
        var answerProblems = AnswerChecks.Problems(effective, edge.Answers);
        // A refused edge is marked made "skip" with no problems, so it fails nothing. Expected and
        // Opens stay unset.
        if (answerProblems is not null && answerProblems.Count > 0)
            return row with
            {
                Made = "skip",
                Detail = $"Not run: the form does not take these answers"
                    + $" ({answerProblems[0].Label}: {answerProblems[0].Message})",
            };

        // Edges are made without a matter, so no prefill or matter-specific text takes part.
        var made = Make(version, edge.Answers);
        if (made.Document is not { } document)
            return Failed(row, check: "made", [made.Failure!]);

        var problems = new List<TemplateGateProblem>(
            document.Assembly.Notes.Select(note => new TemplateGateProblem("made", note)));

        problems.AddRange(Unprinted(effective, document, edge.Answers));

        // Only text and long text questions whose typed answer contains the marker are checked,
        // and only where the printed slot lacks it.
        if (edge.Prints is { } prints)
            problems.AddRange(document.Slots
                .Where(slot => effective.Field(slot.FieldId) is { Type: "text" or "longText" } field
                    && (edge.Answers.GetValueOrDefault(slot.FieldId)?.Contains(prints, StringComparison.Ordinal) ?? false)
                    && !slot.Text.Contains(prints, StringComparison.Ordinal))
                .Select(slot => Expected(
                    $"“{effective.Field(slot.FieldId)!.Label}” prints “"
                    + Shorten(slot.Text) + "”, not what was typed.")));

        // Unlike fixtures, every edge that is made is checked for opening.
        problems.AddRange(Opens(document.Docx, accepted));

        return row with
        {
            Made = Outcome(problems, "made"),
            Expected = Outcome(problems, "expected"),
            Opens = Outcome(problems, "opens"),
            Problems = problems,
        };
    }

    /// <summary>
    /// A document an earlier version makes, refilled for the version added,
    /// and whether what comes out of it opens.
    /// </summary>
    /// <remarks>
    /// The earlier version makes it from its typical answers; each answer
    /// <paramref name="fixture"/> gives to a question of that version replaces
    /// the typical one first.
    /// </remarks>
    public TemplateGateRow Replay(
        ITemplateLibrary withVersion,
        Template version,
        int from,
        TemplateGateFixture? fixture,
        IReadOnlySet<string> accepted)
    {
        // Without a fixture the row is named "typical", so each earlier version's ids stay
        // distinct.
        var row = new TemplateGateRow
        {
            Id = $"replay:{from}:{fixture?.Name ?? "typical"}",
            Kind = "replay",
            Subject = fixture is null ? $"Version {from}, typical answers" : $"Version {from}, {fixture.Name}",
            Detail = $"A document made from version {from}, its answers updated with version {version.Version}.",
        };

        // The document the earlier version makes from typical answers, with
        // the fixture's wherever that version asks for them.
        var earlier = _library.Find(version.Id, from);
        var typical = TemplateGateEdges.Typical(earlier, withVersion);
        var fields = ClauseForm.Effective(earlier, _library)
            .Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        // Only answers to questions the earlier version asks replace typical ones. Any others in
        // the fixture are dropped so the earlier version is not given fields it lacks.
        foreach (var (field, answer) in fixture?.Answers ?? new Dictionary<string, string>())
            if (fields.Contains(field)) typical[field] = answer;

        var made = Make(earlier, typical, fixture?.Matter);
        if (made.Document is not { } document)
            return Failed(row, check: "made", [
                $"Version {from} does not make a document from these answers, so there is nothing to update.",
            ]);
        // A document without the stored answers part cannot be refilled, so the row stops here.
        if (DocumentPart.FromDocx(document.Docx) is not { } part)
            return Failed(row, check: "made", [$"Version {from}'s document carries no answers to update."]);

        return Refilled(row, withVersion, version, part, accepted);
    }

    /// <summary>
    /// A document filed from an earlier version, read back: whether the version
    /// added refills it and whether what comes out opens.
    /// </summary>
    public TemplateGateRow Replay(
        ITemplateLibrary withVersion,
        Template version,
        TemplateGateReplayDocument document,
        IReadOnlySet<string> accepted)
    {
        // A filed document already exists, so made passes before any work is done.
        var row = new TemplateGateRow
        {
            Id = "replay:document:" + document.Part.DocId,
            Kind = "replay",
            Subject = document.Subject,
            Detail = $"Made here from version {document.Part.TemplateVersion}, read back from where it was filed,"
                + $" its answers updated with version {version.Version}.",
            Made = "pass",
        };

        return Refilled(row, withVersion, version, document.Part, accepted);
    }

    /// <summary>
    /// What <paramref name="version"/> makes of a document's answers once they
    /// are refilled for it, and whether the result opens.
    /// </summary>
    private TemplateGateRow Refilled(
        TemplateGateRow row, ITemplateLibrary withVersion, Template version,
        DocumentPartContent part, IReadOnlySet<string> accepted)
    {
        // A part without regions or anchors is passed empty sets rather than null.
        var selection = TemplateVersions.ForRefill(
            withVersion, version.Id, part.TemplateVersion, part.Values,
            [.. part.Filled.Keys],
            new DocumentRegions(
                [.. part.Regions?.Keys ?? []],
                [.. part.Anchors?.Keys ?? []]));

        // When the refill does not land on this version, the row says why
        // rather than checking the document against another one.
        if (selection is null || selection.Template.Version != version.Version)
        {
            // A null selection means no version reads the document at all. A selection on another
            // version carries its own reason.
            var why = selection?.NotNewestBecause ?? "no version of it reads the document";
            return row with
            {
                Made = row.Made ?? "pass",
                Refill = "fail",
                Problems =
                [
                    new TemplateGateProblem("refill",
                        $"It stays on version {selection?.Template.Version ?? part.TemplateVersion}: {why}."
                        + " Record a migration, or keep the place."),
                ],
            };
        }

        var made = Make(version, selection.Answers, part.MatterId);
        // The refill itself landed, so a document that is then not made counts against opens
        // rather than refill.
        if (made.Document is not { } document)
            return Failed(row with { Refill = "pass" }, check: "opens", [made.Failure!]);

        var problems = Opens(document.Docx, accepted).ToList();
        return row with
        {
            Made = row.Made ?? "pass",
            Refill = "pass",
            Opens = Outcome(problems, "opens"),
            Problems = problems,
        };
    }

    /// <summary>
    /// Runs the rules a document is made through, over <paramref name="template"/>
    /// and these answers, and returns what it carries or why it does not.
    /// </summary>
    /// <remarks>
    /// A failure to make it is returned as a message instead of a thrown
    /// exception.
    /// </remarks>
    private Making Make(
        Template template,
        IReadOnlyDictionary<string, string> answers,
        string? matterId = null)
    {
        // Every failure but running out of memory becomes a row problem, so one broken document
        // never stops the other rows running in parallel.
        try
        {
            // Every document is stamped with the same time, _made, so rows of one run do not
            // differ by when they were made.
            return new Making(
                DocumentGenerator.Generate(
                    template, answers, docId: "gate", _made,
                    matterId: matterId, libraryId: _library.Identity?.LibraryId.ToString(),
                    new LogicSources(_library, null, null, null, null),
                    null, null, "all", null),
                Failure: null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new Making(Document: null, Failure: "Making it failed: " + exception.Message);
        }
    }

    // --- the expectations ---

    /// <summary>
    /// Every place of a required question that was answered but prints nothing.
    /// </summary>
    private static IEnumerable<TemplateGateProblem> Unprinted(
        Template effective,
        GeneratedDocument document,
        IReadOnlyDictionary<string, string> answers) =>
        document.Slots
            .Where(slot =>
                effective.Field(slot.FieldId) is { Required: true, } field
                && !string.IsNullOrWhiteSpace(answers.GetValueOrDefault(slot.FieldId))
                && slot.Text.Length == 0)
            .Select(slot => Expected("The place of “"
                + effective.Field(slot.FieldId)!.Label + "”, a required question, prints nothing."))
            .DistinctBy(problem => problem.Message);

    /// <summary>What of a finished document does not open as a <c>.docx</c>.</summary>
    private static IEnumerable<TemplateGateProblem> Opens(
        byte[] docx,
        IReadOnlySet<string> accepted) =>
        TemplateGateValidation.Beyond(docx, accepted)
            .Select(message => new TemplateGateProblem("opens", message));

    private static TemplateGateProblem Expected(string message) =>
        new("expected", message);

    /// <summary>
    /// A check fails when any problem carries its name. A row with no problems passes every check
    /// it reports.
    /// </summary>
    private static string Outcome(IEnumerable<TemplateGateProblem> problems, string check) =>
        problems.Any(problem => problem.Check == check) ? "fail" : "pass";

    /// <summary>
    /// The row with the messages added as problems of <paramref name="check"/>,
    /// and that check failed; any check other than made, opens or refill fails
    /// what was expected.
    /// </summary>
    private static TemplateGateRow Failed(
        TemplateGateRow row, string check, IReadOnlyList<string> messages)
    {
        // Problems already on the row are kept, and the messages are added after them.
        var problems = new List<TemplateGateProblem>(row.Problems);
        problems.AddRange(messages.Select(message => new TemplateGateProblem(check, message)));

        var failed = row with { Problems = problems };
        return check switch
        {
            "made" => failed with { Made = "fail" },
            "opens" => failed with { Opens = "fail" },
            "refill" => failed with { Refill = "fail" },
            _ => failed with { Expected = "fail" },
        };
    }

    /// <summary>What a fixture sets, as a reader of the result wants to know it:
    /// how many answers and expectations it has, not what they are.</summary>
    private static string Describe(TemplateGateFixture fixture)
    {
        var parts = new List<string>
        {
            fixture.Answers.Count == 1
                ? "1 answer"
                : fixture.Answers.Count.ToString(CultureInfo.InvariantCulture) + " answers",
        };
        // An empty matter is left out, as is a null one.
        if (fixture.Matter is { Length: > 0 }) parts.Add("matter " + fixture.Matter);

        // Example: 2 expected texts, 1 absent text and 1 region make "4 expectations", so a
        // fixture with 3 answers reads "3 answers, 4 expectations".
        var checks = fixture.Expect.Count + fixture.Absent.Count
                   + fixture.Regions.Count + fixture.Clauses.Count;
        if (checks > 0)
            parts.Add(checks == 1
                ? "1 expectation"
                : checks.ToString(CultureInfo.InvariantCulture) + " expectations");

        return string.Join(", ", parts);
    }

    /// <summary>The name a person knows a place by rather than its key.</summary>
    private static string RegionName(Template version, string region) =>
        version.Regions.GetValueOrDefault(region)?.Description is { Length: > 0 } description
            ? description
            : region;

    /// <summary>How much of a too-long answer is shown in a problem's message.</summary>
    private static string Shorten(string text) =>
        text.Length <= 60 ? text : text[..60] + "…";

    /// <summary>
    /// The text of a finished document's body, one paragraph after another,
    /// joined by <c>|</c>, with empty paragraphs left out.
    /// </summary>
    public static string BodyText(byte[] docx)
    {
        using var stream = new MemoryStream(docx, writable: false);
        // The document is opened read-only over a non-writable stream, so reading the text never
        // changes the bytes.
        using var document = WordprocessingDocument.Open(stream, false, WordFile.Settings);

        return string.Join("|", document.MainDocumentPart!.Document.Body!
            .Descendants<Paragraph>()
            .Select(paragraph => string.Concat(paragraph.Descendants<Text>()
                .Select(text => text.Text)))
            .Where(text => text.Length > 0));
    }

    private sealed record Making(GeneratedDocument? Document, string? Failure);

    /// <summary>
    /// The library as it reads with <paramref name="version"/> already added.
    /// </summary>
    private sealed class WithVersion(ITemplateLibrary library, Template version) : ITemplateLibrary
    {
        public string Root => library.Root;

        public IReadOnlyList<string> Ids => library.Ids;

        public LibraryIdentity? Identity => library.Identity;

        public Template? Find(string id) =>
            id == version.Id ? version : library.Find(id);

        public Template? Find(string id, int number) =>
            id == version.Id && number == version.Version ? version : library.Find(id, number);

        /// <summary>
        /// The added version is always listed last and appears once, even if the library already
        /// holds that number. Library [1, 2, 3] with version 4 added reads [1, 2, 3, 4].
        /// </summary>
        public IReadOnlyList<int> Versions(string id) =>
            id == version.Id
                ? [.. library.Versions(id).Where(number => number < version.Version), version.Version]
                : library.Versions(id);

        public string? SupersededBy(string id) => library.SupersededBy(id);

        public void Refresh()
        {
        }
    }
}
