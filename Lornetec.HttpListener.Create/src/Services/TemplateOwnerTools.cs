/*
 * Reads a Word clause bank, sent as base64, through a chosen reader and turns each entry into a
 * clause with its own questions, then either proposes the entries with ids, previews and
 * near-duplicate warnings, or drafts the rows the owner picked. ReadClauseBank and
 * ImportClauseBank both start from ReadBank, so the same file and split give the same entries, and
 * a row's key is the entry's position in that list. Shape runs the placeholder importers over each
 * entry and prepares the result; Drafted shapes the entry again under the owner's id, stands it up
 * through Prepare and merges the owner's choices into the saved draft form. Proposed ids come from
 * ProposeId, checked against library folders and drafts on this computer.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;
namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Cap on entries taken from one file: with 650 entries, ReadBank keeps the first 500 and adds
    /// a note saying so.
    /// </summary>
    public const int MaxBankClauses = 500;
    /// <summary>
    /// Previews longer than this many characters are cut, trimmed of trailing space and end with an
    /// ellipsis.
    /// </summary>
    private const int PreviewLength = 600;
    /// <summary>
    /// File name of a draft's Word file inside its draft folder, as used by DraftPath.
    /// </summary>
    private const string DraftWordTemplate = "template.docx";
    public const string DraftForm = "form.json";

    private readonly ITemplateLibrary _templates;
    private readonly CreateSystems _systems;
    private readonly TimeProvider _clock;
    private readonly Extensibility.TemplateImporterRegistry _importers;
    private readonly ICreateSettings? _settings;
    private readonly IAppActions? _app;
    /// <summary>
    /// Built on first read of Bindings unless an initializer set it.
    /// </summary>
    private Extensibility.BindingCatalogue? _bindings;

    private const string TrackedChanges = "This Word file has tracked changes, and documents made from the template would show them. Accept or reject them in Word, then try again.";
    private const int DrawnPagesKept = 8;
    public const int MaxPagesDrawn = 50;
    public const int ReplayDocumentsRead = 8;
    public const int ReplayVersions = 3;

    private (string, DateTimeOffset, TemplateGateResult)? _lastGate;

    private const int MoveAttempts = 8;
    private const string Word97Steps = "a Word 97-2003 file, which Create does not open: open it in Word with macros disabled, save it as a Word Template (.dotx), or a Word Macro-Enabled Template (.dotm) to keep its macros for reading, and add the saved file";
    public const string MigrationListPath = "_migration/workspace.json";
    public const string MigrationPackSummary = "What Create found.txt";
    public const string MigrationReportPage = "Migration report.html";
    private const int MostWordsInAPlace = 200;
    private const int PreviewTries = 3;

    /// <summary>Reads a Word file as a clause bank and proposes its entries as clauses.</summary>
    public ClauseBankProposal ReadClauseBank(
        Extensibility.ClauseBankImporterRegistry banks,
        string wordFileBase64,
        string fileName,
        Extensibility.ClauseBankSplit split)
    {
        // ReadBank throws a refusal on a bad file or split, so nothing is proposed in that case.
        var bank = ReadBank(banks, wordFileBase64, fileName, split);

        // Every proposed id is added here, so later entries of the same file get distinct ids: two
        // entries named "Confidentiality" become clause-confidentiality and
        // clause-confidentiality-2.
        var taken = TakenIds();
        // Built once per read; only library clauses whose Word template file exists take part.
        var inLibrary = LibraryClauses();
        // Grows as entries are handled, so each entry is compared only with the entries before it.
        var inFile = new List<ClauseSimilarity.Candidate>();

        var clauses = new List<ProposedClause>();
        // The key is the zero-based position in bank.Entries; ImportClauseBank uses it to find the
        // entry again after reading the file a second time.
        foreach (var (entry, key) in bank.Entries.Select((entry, key) => (entry, key)))
        {
            var id = ProposeId(entry.Name, taken);
            taken.Add(id);

            // A refusal from Shape here ends the whole proposal, not just this entry.
            var shaped = Shape(entry, id, fileName);
            var grams = ClauseSimilarity.Shingles(shaped.Text);

            // Against the library: the clause most alike, and how alike. The same is asked
            // of the earlier clauses of the same file, which the library has not yet heard
            // of; the library is the better advice and is taken first.
            ProposedDuplicate duplicate;
            // 0.7 is the least similarity reported; the score shown is rounded to two decimals.
            if (ClauseSimilarity.Closest(grams, inLibrary, 0.7) is (var inLibraryClause, var libraryScore))
            {
                duplicate = new ProposedDuplicate
                {
                    Id = inLibraryClause.Id,
                    Name = inLibraryClause.Name,
                    Similarity = Math.Round(libraryScore, 2),
                };
            }
            else if (ClauseSimilarity.Closest(grams, inFile, 0.7) is (var inFileClause, var fileScore))
            {
                duplicate = new ProposedDuplicate
                {
                    Id = inFileClause.Id,
                    Name = inFileClause.Name,
                    Similarity = Math.Round(fileScore, 2),
                    InThisFile = true,
                };
            }
            else
            {
                duplicate = null;
            }

            // Added only after the comparisons, so an entry is never reported as a duplicate of
            // itself.
            inFile.Add(new ClauseSimilarity.Candidate(id, entry.Name, grams));

            clauses.Add(new ProposedClause
            {
                Key = key,
                Id = id,
                Name = entry.Name,
                Description = entry.Description,
                Category = entry.Category,
                Tags = shaped.Form.Tags,
                Preview = shaped.Text.Length > PreviewLength
                    ? shaped.Text[..PreviewLength].TrimEnd() + "…"
                    : shaped.Text,
                Questions = [.. shaped.Form.Fields.Select(field => field.Label)],
                Changes = shaped.Changes,
                Problems = shaped.Problems,
                Duplicate = duplicate,
            });
        }

        return new ClauseBankProposal
        {
            Reader = bank.Reader.Id,
            Clauses = clauses,
            Notes = bank.Notes,
            HeadingLevels = bank.HeadingLevels,
        };
    }

    /// <summary>Drafts the chosen clauses: each becomes a draft of its own, reviewable and
    /// publishable exactly as a clause typed in Create is.</summary>
    public ClauseBankImported ImportClauseBank(
        Extensibility.ClauseBankImporterRegistry banks,
        string wordFileBase64,
        string fileName,
        Extensibility.ClauseBankSplit split,
        IReadOnlyList<ClauseBankRow> rows)
    {
        // The same file twice is the same bank: reading is the appraisal's, deterministic.
        var entries = ReadBank(banks, wordFileBase64, fileName, split).Entries;
        // Read once, before any row is drafted, so ids drafted by earlier rows in this call are
        // not in it; repeats within the call are caught by the next step.
        var taken = TakenIds();
        // Ids chosen by more than one row, compared ordinally; every such row fails, not only the
        // later ones.
        var repeated = rows.GroupBy(row => row.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);

        var drafted = new List<ClauseBankDrafted>();
        // Rows are judged one by one in the given order, and a failing row does not stop the rest.
        // Checks run as: key in range, id valid, id not repeated, id not taken, name present.
        foreach (var row in rows)
        {
            // A key outside the entries, for example after the file lost clauses since it was
            // read, fails the row.
            if (row.Key < 0 || row.Key >= entries.Count)
            {
                drafted.Add(ClauseBankFailure(row, "clauseNotInFile", "The file no longer has this clause: read it again."));
            }
            else if (!TemplateId.IsValid(row.Id))
            {
                drafted.Add(ClauseBankFailure(row, "templateIdInvalid", "A clause id is lower-case letters, digits and hyphens, starting with a letter or digit."));
            }
            else if (repeated.Contains(row.Id))
            {
                drafted.Add(ClauseBankFailure(row, "idRepeated", $"Two clauses chosen have the id '{row.Id}'."));
            }
            else if (taken.Contains(row.Id))
            {
                drafted.Add(ClauseBankFailure(row, "idTaken", $"The library or a draft on this computer already has '{row.Id}'. Ids are never reused: choose another."));
            }
            else if (string.IsNullOrWhiteSpace(row.Name))
            {
                drafted.Add(ClauseBankFailure(row, "nameMissing", "Give the clause a name."));
            }
            else
            {
                drafted.Add(Drafted(entries[row.Key], row, fileName));
            }
        }

        return new ClauseBankImported { Rows = drafted };
    }

    /// <summary>Drafts one clause.</summary>
    private ClauseBankDrafted Drafted(
        Extensibility.ClauseBankEntry entry,
        ClauseBankRow row,
        string fileName)
    {
        try
        {
            // Shaped again because the owner's id, not the proposed one, goes into the clause.
            var shaped = Shape(entry, row.Id, fileName);

            // Stands the draft up through the public Prepare with the shaped file as base64, the
            // contentControls importer and kind clause; ReadDraftForm then reads what that
            // produced.
            Prepare(
                row.Id,
                Convert.ToBase64String(shaped.Docx),
                fileName: $"{row.Id}.docx",
                importerId: "contentControls",
                kind: "clause");

            // The draft the clause was stood up as: the owner's decisions win where they
            // are plain, and the form is what the Word file says.
            var draft = ReadDraftForm(row.Id);
            // Category falls back to the file's when the owner left it blank; a null Tags keeps
            // the file's tags, while any list the owner gave, even empty, is kept. Fields from the
            // file come first, but a field whose id the draft already has keeps the draft's
            // version.
            var form = draft with
            {
                Name = row.Name.Trim(),
                Kind = "clause",
                Description = shaped.Form.Description,
                Category = string.IsNullOrWhiteSpace(row.Category) ? shaped.Form.Category : row.Category.Trim(),
                Tags = row.Tags ?? shaped.Form.Tags,
                Fields = [.. shaped.Form.Fields.Where(field => draft.Fields.All(known => known.Id != field.Id))
                        .Concat(draft.Fields)],
            };

            var saved = SaveDraft(row.Id, form);
            // The row counts as drafted even when saving reported a problem; the problem travels
            // with it.
            return new ClauseBankDrafted { Key = row.Key, Id = row.Id, Drafted = true, Problem = saved.Problem };
        }
        catch (OwnerToolsRefusedException refusal)
        {
            return new ClauseBankDrafted
            {
                Key = row.Key,
                Id = row.Id,
                Drafted = false,
                Code = refusal.Code,
                Error = refusal.Message,
            };
        }
    }

    private static Bank ReadBank(
        Extensibility.ClauseBankImporterRegistry banks,
        string wordFileBase64,
        string fileName,
        Extensibility.ClauseBankSplit split)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(wordFileBase64);
        }
        catch (FormatException)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "invalidDocument", "That is not a Word file.");
        }

        // The level is checked only when splitting by headings, and must be 1 to 9.
        if (split.By == "headings" && (split.Level < 1 || split.Level > 9))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "splitInvalid", "Choose a heading level from 1 to 9.");
        }

        // split.By must name one of the registered readers.
        if (banks.Readers.All(known => known.Id != split.By))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "splitUnknown", $"Create has no clause bank reader '{split.By}'.");
        }

        // The reader is chosen from the file name and at most the first 8 bytes; a 3-byte input
        // passes all 3. No matching reader is refused as unreadable.
        var reader = banks.For(fileName ?? string.Empty, bytes.AsSpan(0, Math.Min(bytes.Length, 8)), split.By)
            ?? throw Unreadable();

        Extensibility.ClauseBankResult result;
        try
        {
            using var file = new MemoryStream(bytes, writable: false);
            result = reader.Read(file, new Extensibility.ClauseBankContext { FileName = fileName ?? string.Empty, Split = split });
        }
        catch (Exception exception) when (exception is IOException || WordFile.Unreadable(exception))
        {
            throw Unreadable();
        }

        var notes = result.Notes.ToList();
        if (result.Entries.Count > MaxBankClauses)
        {
            notes.Add($"the file has {result.Entries.Count} clauses; the first {MaxBankClauses} were read: split the file to import the rest");
        }

        // An empty result gets one note: for non-heading splits, advice to split by heading; for
        // headings, either that none exist or which levels do, e.g. "headings at level 1, 2" when
        // level 3 was asked.
        if (result.Entries.Count == 0)
        {
            notes.Add(split.By != "headings"
                ? "the file has no building blocks or AutoText entries: split it by heading instead"
                : result.HeadingLevels.Count == 0
                    ? "the file has no headings to split it by"
                    : $"the file has no level {split.Level} heading with words under it; it has headings at level {string.Join(", ", result.HeadingLevels)}");
        }

        // Notes describe the full count, but only the first MaxBankClauses entries are kept.
        return new Bank(reader, [.. result.Entries.Take(MaxBankClauses)], result.HeadingLevels, notes);
    }

    private BankClause Shape(Extensibility.ClauseBankEntry entry, string id, string fileName)
    {
        ClauseBankShaping.Shaped shaped;
        try
        {
            shaped = ClauseBankShaping.Shape(entry.Docx, entry.StartsWithHeading);
        }
        catch (Exception exception) when (exception is IOException || WordFile.Unreadable(exception))
        {
            throw Unreadable();
        }

        var docx = shaped.Docx;
        // Drafting aids are loaded from disk on each call and supply the placeholder markers the
        // importers look for.
        var aids = DraftingAids.Load(_systems.DraftingAidsPath);
        var notes = new List<string>();
        var fields = new List<TemplateField>();

        // Importers run in PlaceImporters order; an id with no registered importer yields null and
        // is dropped by OfType.
        foreach (var reader in PlaceImporters
            .Select(known => _importers.Importers.FirstOrDefault(importer => importer.Id == known))
            .OfType<Extensibility.ITemplateImporter>())
        {
            // Opened read-only just to see whether this importer would find anything; if not it is
            // skipped and the file is left as it was.
            using (var document = WordprocessingDocument.Open(new MemoryStream(docx, false), false, WordFile.Settings))
            {
                if (!(reader.Id == "fields" ? WordFieldImporter.HasPlaces(document) : PlaceholderImporter.HasMarkers(document, aids.Placeholders)))
                {
                    continue;
                }
            }

            // Each importer reads the file produced by the one before it.
            using var source = new MemoryStream(docx, false);
            var imported = reader.Import(source, new Extensibility.ImportContext
            {
                TemplateId = id,
                FileName = fileName ?? string.Empty,
                Placeholders = aids.Placeholders,
            });
            docx = imported.Docx;
            notes.AddRange(imported.Notes);
            // Fields are kept by first id seen, so an earlier importer's field wins over a later
            // one with the same id.
            fields.AddRange((imported.Form?.Fields ?? Array.Empty<TemplateField>())
                .Where(field => fields.All(known => known.Id != field.Id)));
        }

        // The form starts at version 0, with category "general" when the entry has none.
        var form = new Template
        {
            Id = id,
            Name = entry.Name,
            Version = 0,
            Kind = "clause",
            Description = entry.Description ?? string.Empty,
            Category = entry.Category ?? "general",
            Tags = entry.Tags,
            Fields = fields,
        };

        // Fields used in the file but not declared are added with labels made from their ids.
        var prepared = TemplateAuthoring.Prepare(id, docx, null, [.. fields.Select(field => field.Id)], aids, form);
        form = form with
        {
            Fields = [.. fields.Concat(prepared.UndeclaredFields.Select(field => new TemplateField { Id = field, Label = BookmarkImporter.LabelFrom(field) }))],
        };

        // Controls that became neither a slot nor a region but carry a note are reported with the
        // text they replaced in quotes.
        notes.AddRange(prepared.Controls
            .Where(control => control.SlotId == null && control.RegionId == null && control.Note != null)
            .Select(control => $"'{control.Was}' {control.Note}"));
        notes.AddRange(prepared.Notes);

        string text;
        using (var document = WordprocessingDocument.Open(new MemoryStream(prepared.Docx, false), false, WordFile.Settings))
        {
            // Parts a clause may not have are only noted; the clause is still shaped and returned.
            if (TemplateLayout.Read(document).NotForAClause is { Count: > 0 } regions)
            {
                notes.Add($"it still has {string.Join(" and ", regions)}, which a clause may not: fix it in Word after the import");
            }

            // Plain text of the body, used for the preview, the empty check and similarity.
            text = ClauseText.Of(ClauseBlocks.Body(document));
        }

        if (text.Length == 0)
        {
            notes.Add("it has no words");
        }

        return new BankClause(docx, form, shaped.Changes, notes, text);
    }

    /// <summary>
    /// Folder names under the library root plus draft ids, compared case-sensitively.
    /// </summary>
    private HashSet<string> TakenIds()
    {
        var taken = new HashSet<string>();
        foreach (var id in Folders(_templates.Root))
        {
            taken.Add(id);
        }

        foreach (var id in DraftIds())
        {
            taken.Add(id);
        }

        return taken;
    }

    private List<ClauseSimilarity.Candidate> LibraryClauses() =>
        _templates.Ids
            .Select(id => _templates.Find(id))
            .OfType<Template>()
            .Where(template => template.IsClause && File.Exists(template.WordTemplatePath))
            .Select(clause => ClauseSimilarity.Candidate.Of(clause.Id, clause.Name, ClauseText.Standard(clause)))
            .ToList();

    internal static string ProposeId(string name, IReadOnlySet<string> taken) =>
        ProposeId(name, taken, clause: true);

    /// <summary>
    /// Worked case: "Limitation of Liability (UK)" lower-cases to "limitation of liability (uk)",
    /// each run of other characters becomes one hyphen, trimming gives
    /// "limitation-of-liability-uk", and a clause gets "clause-limitation-of-liability-uk".
    /// </summary>
    internal static string ProposeId(string name, IReadOnlySet<string> taken, bool clause)
    {
        var slug = new StringBuilder();
        // FormKD splits accented letters, so "é" becomes "e" plus a combining mark, which is
        // dropped rather than turned into a hyphen; other non-ASCII characters become a hyphen.
        foreach (var character in name.Normalize(NormalizationForm.FormKD).ToLowerInvariant())
        {
            if (char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character))
            {
                slug.Append(character);
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark
                && slug.Length > 0
                && slug[^1] != '-')
            {
                slug.Append('-');
            }
        }

        var words = slug.ToString().Trim('-');
        var fallback = clause ? "clause" : "template";
        // Clause names that already begin "clause-" or are "clause" are not prefixed again; a name
        // with no usable characters falls back to "clause" or "template".
        var id = !clause
            ? words.Length == 0 ? fallback : words
            : words.StartsWith("clause-", StringComparison.Ordinal) || words == "clause"
                ? words
                : words.Length == 0 ? "clause" : "clause-" + words;
        // Ids are cut to 92 characters, trailing hyphens removed.
        id = id.Length > 92 ? id[..92].TrimEnd('-') : id;
        // An id still not valid gets "-clause" or "-template" added.
        if (!TemplateId.IsValid(id))
        {
            id = id + "-" + fallback;
        }

        // The bare fallback is never returned as is: a nameless clause gets "clause-2" even when
        // "clause" is free.
        if (!taken.Contains(id) && id != fallback)
        {
            return id;
        }

        // Tries -2, -3 and up until a free id is found; the taken set is finite, so the loop ends.
        for (var suffix = 2; ; suffix++)
        {
            if (!taken.Contains($"{id}-{suffix}"))
            {
                return $"{id}-{suffix}";
            }
        }
    }

    /// <summary>
    /// Reads the wording map from the clause's current Word file as WordTemplate returns it.
    /// </summary>
    public ClauseWording ClauseWording(string id) =>
        ClauseWordingMap.Read(Convert.FromBase64String(WordTemplate(id).DocxBase64));

    public PrepareResult SaveClauseWording(string id, ClauseWording wording)
    {
        RequireTemplateId(id);
        // Starts a draft first when the clause has no draft Word file yet, so edits always apply
        // to a draft.
        if (!File.Exists(DraftPath(id, DraftWordTemplate)))
        {
            StartDraft(id);
        }

        var docx = File.ReadAllBytes(DraftPath(id, DraftWordTemplate));
        var current = ClauseWordingMap.Read(docx);
        // A file whose map says it cannot be edited is refused, with the map's reason in the
        // message.
        if (current is not null && !current.Editable)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "requestInvalid", $"This clause's wording can't be edited here because {current.Why}. Edit it in Word.");
        }

        byte[] edited;
        try
        {
            edited = ClauseWordingMap.Write(docx, wording);
        }
        catch (XmlException)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "requestInvalid", "The edited wording could not be read. Open the clause again and redo the edit.");
        }

        // A Word template file keeps the .dotx name, so its type survives the save.
        return Prepare(id, edited, IsWordTemplateFile(docx) ? "template.dotx" : DraftWordTemplate, null, null, null, false, null);
    }

    public IFirmLog FirmLog { get; init; } = NoFirmLog.Instance;

    public bool PrimaryLibrary { get; set; } = true;

    private readonly System.Threading.Lock _gateLock = new();

    public SeedPack Seeds { get; set; } = SeedPack.Empty;

    public TemplateOwnerTools(
        ITemplateLibrary templates,
        CreateSystems systems,
        TimeProvider clock,
        Extensibility.TemplateImporterRegistry importers,
        ICreateSettings? settings = null,
        IAppActions? app = null)
    {
        _templates = templates;
        _systems = systems;
        _clock = clock;
        _importers = importers;
        _settings = settings;
        _app = app;
    }

    /// <summary>
    /// Built with the built-in resolvers; matter fields are read from settings each time the
    /// delegate runs, and are empty when there are no settings or firm.
    /// </summary>
    public Extensibility.BindingCatalogue Bindings
    {
        get => _bindings ??= new Extensibility.BindingCatalogue(
            Extensibility.CreateExtensions.BuiltIn().Resolvers,
            () => _settings?.Firm?.MatterFields ?? Array.Empty<MatterField>());
        init => _bindings = value;
    }

    /// <summary>
    /// Refuses with a not-found error when this version of the template is not on this computer.
    /// </summary>
    public Template Version(string id, int version)
    {
        var template = _templates.Find(id, version);
        if (template is null)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "templateVersionNotFound", $"This computer does not have version {version} of '{id}'.");
        }

        return template;
    }

    public PrepareResult Prepare(
        string id,
        string wordFileBase64,
        string? fileName = null,
        string? importerId = null,
        string? kind = null,
        IReadOnlyList<NewQuestion>? newQuestions = null)
    {
        RequireTemplateId(id);
        // Drops any OpenInWord entry for the draft's Word file before the file is prepared again.
        OpenInWord.TryRemove(DraftPath(id, DraftWordTemplate), out _);

        byte[] docx;
        try
        {
            docx = Convert.FromBase64String(wordFileBase64);
        }
        catch (FormatException)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "invalidDocument", "That is not a Word file.");
        }

        // Passes the decoded bytes on to the byte-array overload with the other settings null or
        // false.
        return Prepare(id, docx, fileName, importerId, kind, null, false, newQuestions);
    }
}
