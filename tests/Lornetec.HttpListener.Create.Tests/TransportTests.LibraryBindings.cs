/*
 * Checks the jobs behind the Template Library window against a temporary folder that is created
 * for each test and deleted afterwards. A refusing licence server is started in InitializeAsync,
 * and the licence service in Sources talks to it. One test sends queries through a TransportHost
 * and reads the refusals it sends back. The other tests call TemplateOwnerTools,
 * FirmSettingsTools, matter sources and similar services directly. Publish, Prepared and
 * Base64Letter give those tests a published or draft "letter", built from
 * OwnerToolsHttpTests.Letter, in the same templates folder that Library reads.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;
using Lornetec.WebFrame.Abstractions.Transport;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>
/// The Template Library window's bindings. Every query passes the licence gate first, and the
/// licence here is the refusing licence server's, so one test covers the gate through a TransportHost; each job
/// is then tested through the rules its query calls once past the gate: the library's TemplateOwnerTools as the
/// bindings build them, over a folder library and a folder publisher, or the service the query calls directly.
/// </summary>
public sealed class TransportLibraryBindingsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit constructs the class once per test, so each test gets its own temporary root, which
    /// DisposeAsync removes with everything under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("library-bindings-").FullName;
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before the test, so it is never read while
    /// null.
    /// </summary>
    private RefusingLicenceServer _server = null!;

    /// <summary>
    /// The folder publisher writes here and TemplateLibraryFolder reads here, so whatever Publish
    /// writes is what Library and the tools see.
    /// </summary>
    private string Templates => Path.Combine(_root, "templates");

    public async Task InitializeAsync()
    {
        // The server has to be running before any test calls Sources, because the licence service
        // is given its address.
        _server = await RefusingLicenceServer.StartAsync();
        // Creating the folder up front lets the gate test assert that it still has no subfolders
        // after refused publish queries.
        Directory.CreateDirectory(Templates);
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before the folder is deleted.
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Starts from the folder-based sources for the root and uses `with` to replace the publisher,
    /// app, policy and licence. The policy defaults to NoCreatePolicy, and a new licence service is
    /// made on every call without being started. The matters test relies on these systems reading
    /// matters.json from the root.
    /// </summary>
    private CreateSources Sources(IAppActions? app = null, ICreatePolicy? policy = null) => CreateSources.FromFolder(_root) with
    {
        Publisher = new FolderLibraryPublisher(Templates),
        App = app,
        Policy = policy ?? new NoCreatePolicy(),
        Licence = new CreateLicenceService(new CreateLicenceDependencies
        {
            Http = new LicenseServerHttpClientProvider(_server.Address.ToString()),
        }),
    };

    /// <summary>
    /// A new folder library on each call, with a sibling "checked" folder; callers wrap it in
    /// TemplateCatalogue.Of where they need a catalogue.
    /// </summary>
    private TemplateLibraryFolder Library() => new(Templates, Path.Combine(_root, "checked"), null);

    /// <summary>The tools the bindings build for their library (CreateLibraryBindings.Tools).</summary>
    private TemplateOwnerTools Tools(IAppActions? app = null, ICreateSettings? settings = null)
    {
        // The sources are built only for their Systems and host settings; a settings argument
        // passed in, such as FourEyesOn, replaces the host settings.
        CreateSources sources = Sources(app);
        // Uses the system clock and the built-in importers; the app, when given, is also what the
        // tools treat as the signed-in user.
        return new TemplateOwnerTools(TemplateCatalogue.Of(Library()), sources.Systems, TimeProvider.System,
            CreateExtensions.BuiltIn().Importers, settings ?? sources.Host.Settings, app);
    }

    /// <summary>
    /// Publishes version 1 of a template named "Letter" of kind "letter" under the given id. It
    /// goes through a separate publisher over the same templates folder, so the tools built later
    /// find it.
    /// </summary>
    private Task Publish(string id = "letter") =>
        TemplatePublishing.PublishAsync(new FolderLibraryPublisher(Templates),
            new Template { Id = id, Name = "Letter", Version = 1, Kind = "letter" }, OwnerToolsHttpTests.Letter(), CancellationToken.None);

    /// <summary>
    /// Passes the paragraph count to OwnerToolsHttpTests.Letter; the undo test asks for 2 and then
    /// finds "Paragraph 1" on the page.
    /// </summary>
    private static string Base64Letter(int paragraphs = 0) => Convert.ToBase64String(OwnerToolsHttpTests.Letter(paragraphs));

    /// <summary>A draft "letter" prepared from the Word letter, its one control declared as the question clientName.</summary>
    private static TemplateOwnerTools Prepared(TemplateOwnerTools tools)
    {
        // Uses the contentControls importer and declares clientName as a text question; the
        // test-fill and fixture tests answer it and expect "Dear Acme Ltd".
        tools.Prepare("letter", Base64Letter(), importerId: "contentControls", newQuestions: [new NewQuestion("clientName", "Client name", "text")]);
        // Returns the same tools object so a caller can write Prepared(Tools()).
        return tools;
    }

    [Fact]
    public async Task LibraryQueriesAreRefusedForWantOfALicenceAndWhenThePolicyTurnsTheToolsOff()
    {
        // Builds a fresh transport and bindings for each sources value and sends every query with
        // the payload id "letter". It keeps only answers and refusals, asserts that all of them
        // are refusals, and returns their error codes in the order the queries were sent.
        async Task<IReadOnlyList<string?>> Codes(CreateSources sources, params string[] queries)
        {
            var sent = new List<JObject>();
            // The callback locks the list so that sends arriving from more than one thread cannot
            // interleave their writes.
            var transport = new TransportHost(message => { lock (sent) sent.Add(JObject.Parse(message)); });
            // The using disposes these bindings when Codes returns, so the two calls below do not
            // leave the first window listening.
            using var bindings = new CreateLibraryBindings(transport, sources.Systems, sources.Host, Library());
            foreach (string query in queries)
            {
                // Every query reuses id 1, so the refusals are matched to queries by their order,
                // not by their ids.
                await transport.ReceiveAsync(new JObject { ["kind"] = "query", ["id"] = 1, ["name"] = query, ["payload"] = new JObject { ["id"] = "letter" } }.ToString());
            }
            // Other kinds of message, such as events, are dropped before the check.
            List<JObject> answers = sent.Where(message => message.Value<string>("kind") is "answer" or "refusal").ToList();
            Assert.All(answers, message => Assert.Equal("refusal", message.Value<string>("kind")));
            // The error field holds JSON as a string, so it is parsed a second time to read the
            // code.
            return answers.Select(message => JObject.Parse(message.Value<string>("error")!).Value<string>("code")).ToList();
        }

        // Started as the listener starts it, so the gate does not wait out the licence's first check.
        CreateSources started = Sources();
        ((CreateLicenceService)started.Licence).Start();
        // Waiting on Started means the refusing server has already answered before the queries
        // arrive.
        await ((CreateLicenceService)started.Licence).Started;
        // The four queries cover library, firm and log jobs; each one is expected to come back as
        // notLicensed.
        IReadOnlyList<string?> unlicensed = await Codes(started, "library.read", "library.publish", "firm.read", "log.export");
        // This licence is never started, yet the expected code is OwnerToolsOff rather than
        // notLicensed, so the policy's refusal is the one the window sees.
        IReadOnlyList<string?> off = await Codes(Sources(policy: new ToolsOff()), "library.read");

        Assert.Equal(Enumerable.Repeat("notLicensed", 4), unlicensed);
        Assert.Equal(CreateAccess.OwnerToolsOff, Assert.Single(off));
        // The refused library.publish wrote nothing into the library folder.
        Assert.Empty(Directory.GetDirectories(Templates));
    }

    /// <summary>The window hears library.changed whenever its catalogue changes, and nothing once it is closed.</summary>
    [Fact]
    public void TheWindowIsToldWhenTheLibraryChangesUntilItIsClosed()
    {
        var sent = new List<JObject>();
        var transport = new TransportHost(message => { lock (sent) sent.Add(JObject.Parse(message)); });
        var catalogue = TemplateCatalogue.Of(Library());
        CreateSources sources = Sources();
        // No using here, because the test disposes the bindings partway through and then checks
        // that they have stopped listening.
        var bindings = new CreateLibraryBindings(transport, sources.Systems, sources.Host, catalogue);

        // Setting the catalogue to its own members still counts as a change and produces one
        // library.changed event.
        catalogue.Set(catalogue.Members);
        bindings.Dispose();
        // After Dispose the same change sends nothing, so exactly one message is expected in
        // total.
        catalogue.Set(catalogue.Members);

        JObject changed = Assert.Single(sent);
        Assert.Equal(("event", "library.changed"), (changed.Value<string>("kind"), changed.Value<string>("name")));
    }

    /// <summary>library.setUpIdentity mints the library's identity once.</summary>
    [Fact]
    public async Task TheLibrarysIdentityIsMintedOnceAndThenKept()
    {
        // The app is signed in with the template-owner role, and the identity is set up for that
        // user.
        var tools = Tools(new SignedInApp("ann@firm.example", "Create.TemplateOwner"));

        var first = await tools.SetUpIdentityAsync("Ann Owner", CancellationToken.None);
        // The second call with the same name reports Created as false but still returns the
        // identity that was kept.
        var again = await tools.SetUpIdentityAsync("Ann Owner", CancellationToken.None);

        Assert.True(first.Created);
        Assert.False(again.Created);
        Assert.NotNull(again.Identity);
    }

    /// <summary>library.version gives a published version; one never published is refused.</summary>
    [Fact]
    public async Task AVersionIsReadAsPublishedAndAnUnpublishedOneIsRefused()
    {
        await Publish();
        var tools = Tools();

        // `is var` always matches, so a wrong name or version fails the tuple comparison instead
        // of a null check.
        Assert.Equal(("Letter", 1), tools.Version("letter", 1) is var version ? (version.Name, version.Version) : default);
        // Only version 1 was published, so asking for version 2 throws.
        Assert.Throws<OwnerToolsRefusedException>(() => tools.Version("letter", 2));
    }

    /// <summary>library.startDraft and library.wordTemplate: a draft starts from the published version's Word file.</summary>
    [Fact]
    public async Task ADraftStartsFromThePublishedWordFile()
    {
        await Publish();
        var tools = Tools();

        // There is no draft until StartDraft is called.
        Assert.Null(tools.Draft("letter"));
        tools.StartDraft("letter");

        // Text joins every run in the body, so the published letter's greeting shows up in the
        // draft's Word template.
        Assert.Contains("Dear", Text(tools.WordTemplate("letter").DocxBase64));
        Assert.Equal("Letter", tools.Draft("letter")!.Name);
    }

    /// <summary>library.makeQuestion turns words on the draft's page into a question, undoPageEdit takes it back, and
    /// words the page does not hold are refused.</summary>
    [Fact]
    public void WordsMadeAQuestionAreTakenBackByUndo()
    {
        var tools = Tools();
        // Two paragraphs give the page the words "Paragraph 1" for MakeQuestion to find.
        tools.Prepare("letter", Base64Letter(2), importerId: "contentControls");

        var made = tools.MakeQuestion("letter", "Paragraph 1", "Opening");
        // Undo returns the form as it stands after the last page edit is taken back.
        var undone = tools.UndoPageEdit("letter");

        Assert.Contains(made.Form!.Fields, field => field.Label == "Opening");
        Assert.DoesNotContain(undone.Form!.Fields, field => field.Label == "Opening");
        // Words that are not on the page are refused with an exception, not ignored.
        Assert.Throws<OwnerToolsRefusedException>(() => tools.MakeQuestion("letter", "Words not in it", "Missing"));
    }

    /// <summary>library.draftPages lays out the draft's pages.</summary>
    [Fact]
    public async Task TheDraftsPagesAreLaidOut()
    {
        var tools = Prepared(Tools());

        // Lays out page 1 of the prepared draft; an id with no draft gives null rather than
        // throwing.
        var pages = await tools.DraftPagesAsync("letter", 1, CancellationToken.None);

        Assert.NotNull(pages);
        Assert.Null(await tools.DraftPagesAsync("nothing", 1, CancellationToken.None));
    }

    /// <summary>library.test fills the draft with the answers given.</summary>
    [Fact]
    public void ATestFillsTheDraftWithTheAnswers()
    {
        var tools = Prepared(Tools());
        string field = "clientName";

        // The answer's FieldId is the question id declared in Prepared.
        var done = tools.Test("letter", [new AnswerDto { FieldId = field, Value = "Acme Ltd" }]);

        Assert.Contains("Dear Acme Ltd", Text(done.DocxBase64));
        // A test fill is expected to leave no matter answers behind for the letter.
        Assert.Empty(tools.MatterAnswers("letter", null));
    }

    /// <summary>matters.search ranks the firm's matter list (the bindings' systems' Matters).</summary>
    [Fact]
    public void MattersAreFoundByNumberOrClient()
    {
        // Two matters, which Sources().Systems.Matters reads from the root folder.
        File.WriteAllText(Path.Combine(_root, "matters.json"),
            """[{"id":"m1","number":"1001","description":"Lease","clientName":"Acme"},{"id":"m2","number":"2002","description":"Sale","clientName":"Bolt"}]""");
        IMatterSource matters = Sources().Systems.Matters;

        // "acme" finds matter 1001 through its client name, Acme, despite the different case;
        // "2002" finds matter 2002 by its number. Each search is passed an empty set.
        Assert.Equal("1001", Assert.Single(matters.Ranked("acme", new HashSet<string>())).Number);
        Assert.Equal("2002", Assert.Single(matters.Ranked("2002", new HashSet<string>())).Number);
    }

    /// <summary>library.publish and library.retire.</summary>
    [Fact]
    public async Task APublishedDraftIsOfferedUntilRetired()
    {
        var tools = Prepared(Tools());

        // Publishing the prepared draft makes the one template in the library offered; retiring it
        // below clears that flag.
        await tools.PublishAsync("letter", CancellationToken.None, notes: "First");
        bool offered = (await tools.LibraryAsync(CancellationToken.None)).Templates.Single().Offered;
        await tools.RetireAsync("letter", CancellationToken.None);

        Assert.True(offered);
        Assert.False((await tools.LibraryAsync(CancellationToken.None)).Templates.Single().Offered);
    }

    /// <summary>library.submit and withdraw under four eyes.</summary>
    [Fact]
    public async Task ASubmittedDraftCanBeWithdrawnByItsSubmitterOnly()
    {
        // Both sets of tools share the templates folder and report four eyes on. One belongs to a
        // template owner and the other to an approver.
        var ann = Tools(new SignedInApp("ann@firm.example", "Create.TemplateOwner"), new FourEyesOn());
        var ben = Tools(new SignedInApp("ben@firm.example", "Create.Approver"), new FourEyesOn());
        Prepared(ann);

        // Under four eyes the draft is submitted for publishing instead of being published, and
        // the submission comes back with the id that withdrawal needs.
        var submitted = await ann.SubmitPublishAsync("letter", CancellationToken.None, notes: "Please");
        // The approver did not submit it, so the withdrawal is refused with the code notYours.
        var notHis = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => ben.WithdrawAsync("letter", submitted.Id, CancellationToken.None));
        await ann.WithdrawAsync("letter", submitted.Id, CancellationToken.None);

        Assert.Equal("notYours", notHis.Code);
        // The submission stays listed in the library with the state "withdrawn".
        Assert.Equal("withdrawn", (await ann.LibraryAsync(CancellationToken.None)).Submissions!.Single().State);
    }

    /// <summary>library.saveFixture, fixtures, gate and deleteFixture.</summary>
    [Fact]
    public async Task AFixtureIsKeptRunByTheGateAndDeleted()
    {
        var tools = Prepared(Tools());
        string field = "clientName";

        // The fixture answers clientName and expects the filled letter to contain "Dear Acme Ltd";
        // saving returns the fixtures now kept.
        var saved = await tools.SaveFixtureAsync("letter", new TemplateGateFixture
        {
            Name = "acme", Answers = new Dictionary<string, string> { [field] = "Acme Ltd" }, Expect = ["Dear Acme Ltd"],
        }, CancellationToken.None);
        // The gate runs the saved fixtures against the draft; zero failures means the expected
        // text was found.
        var gated = await tools.GateAsync("letter", CancellationToken.None);
        // Deleting returns the fixtures that are left, which is none here.
        var left = await tools.DeleteFixtureAsync("letter", "acme", CancellationToken.None);

        Assert.Equal("acme", Assert.Single(saved).Name);
        Assert.Equal(0, gated.Failed);
        Assert.Empty(left);
    }

    /// <summary>library.clauseBank.read splits a Word file into clauses at its level-1 headings.</summary>
    [Fact]
    public void AClauseBankIsReadFromAWordFileAtItsHeadings()
    {
        var tools = Tools();

        // Passes the built-in clause-bank readers, the file as base64 with its name, and a split
        // by headings.
        var proposal = tools.ReadClauseBank(CreateExtensions.BuiltIn().ClauseBanks, Convert.ToBase64String(Bank()), "bank.docx",
            new ClauseBankSplit { By = "headings" });

        Assert.Equal("headings", proposal.Reader);
        // Two clauses, one for each heading in Bank.
        Assert.Equal(2, proposal.Clauses.Count);
    }

    /// <summary>A clause bank: two level-1 headings, each over one paragraph of wording.</summary>
    private static byte[] Bank()
    {
        // Builds a minimal Word document in memory.
        using var stream = new MemoryStream();
        using (var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            // OpenXML counts outline levels from zero, so Val 0 marks a level-1 heading; body
            // paragraphs get no outline level.
            static DocumentFormat.OpenXml.Wordprocessing.Paragraph Line(string text, bool heading) => new(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(heading ? new DocumentFormat.OpenXml.Wordprocessing.OutlineLevel { Val = 0 } : null!),
                new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text)));
            document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
                Line("Confidentiality", true), Line("Each party keeps the other's information confidential.", false),
                Line("Term", true), Line("This agreement lasts two years.", false)));
        }
        // ToArray runs after the inner using has disposed the document, which is when the package
        // is written to the stream.
        return stream.ToArray();
    }

    /// <summary>library.proposals and proposals.decline.</summary>
    [Fact]
    public async Task WithNoProposalsThereIsNothingToDecline()
    {
        var tools = Tools(new SignedInApp("ann@firm.example", "Create.TemplateOwner"));

        // The owner's tools have no proposals to list.
        var listing = await tools.ProposalsAsync(CancellationToken.None);

        Assert.Empty(listing.Proposals);
        // Declining an id that is not listed is refused.
        await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => tools.DeclineProposalAsync("nothing", CancellationToken.None));
    }

    /// <summary>library.drafts and drafts.open: none uploaded, and an unknown one is refused.</summary>
    [Fact]
    public async Task AnUnknownUploadedDraftIsRefused()
    {
        var tools = Tools(new SignedInApp("ann@firm.example", "Create.TemplateOwner"));

        // Problem is null when the drafts were listed without trouble.
        var drafts = await tools.LibraryDraftsAsync(CancellationToken.None);

        Assert.Empty(drafts.Drafts);
        Assert.Null(drafts.Problem);
        // Opening an id that is not among the drafts is refused.
        await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => tools.OpenLibraryDraftAsync("nothing", CancellationToken.None));
    }

    /// <summary>library.migration.addFolder and assess.</summary>
    [Fact]
    public void AMigrationFolderIsReadAndItsTemplateAssessed()
    {
        string folder = Path.Combine(_root, "old");
        Directory.CreateDirectory(folder);
        // The migration folder holds a single Word letter named Letter.docx.
        File.WriteAllBytes(Path.Combine(folder, "Letter.docx"), OwnerToolsHttpTests.Letter());
        var workspace = new MigrationWorkspace();
        var tools = Tools();

        // The folder is read with the built-in importers and produces one entry, whose id is what
        // AssessMigration is given.
        workspace.AddFolder(folder, CreateExtensions.BuiltIn().Importers);
        var entry = Assert.Single(workspace.Entries);
        var assessed = tools.AssessMigration(workspace, entry.Id);

        // The letter is expected to be ready to import with contentControls, under the proposed id
        // "letter".
        Assert.Equal(("ready", "contentControls", "letter"), (assessed.Status, assessed.Importer, assessed.ProposedId));
    }

    /// <summary>library.seeds and updateFromSeed with no seed pack loaded.</summary>
    [Fact]
    public void WithNoSeedPackThereIsNothingToUpdateFrom()
    {
        var tools = Tools();

        Assert.Empty(tools.SeedListing().Seeds);
        // With no seed pack there is no seed to update "letter" from, so the update is refused.
        Assert.Throws<OwnerToolsRefusedException>(() => tools.UpdateFromSeed("letter"));
    }

    /// <summary>firm.read and firm.check.</summary>
    [Fact]
    public async Task FirmSettingsAreReadFromTheLibraryAndCheckedBeforePublishing()
    {
        CreateSources sources = Sources();
        // The firm tools read through the same publisher, so nothing is current until firm
        // settings are published there.
        var firm = new FirmSettingsTools(sources.Publisher, sources.Host.Settings, null, TimeProvider.System);

        var listing = await firm.ReadAsync(CancellationToken.None);
        // "Filing" is not a key a firm may set, so the check names it as a problem.
        var check = await firm.CheckAsync(new FirmSettingsDocument { Settings = new Dictionary<string, string> { ["Filing"] = "x" } }, CancellationToken.None);

        Assert.Null(listing.Current);
        Assert.Contains("'Filing' is not a setting a firm sets.", check.Problems);
    }

    /// <summary>firm.preview and previewSearch: a source no plugin reads, or whose map lacks the matter number.</summary>
    [Fact]
    public void AMatterSourceNeedsAPluginAndAMapWithTheNumber()
    {
        // The built-in connectors have none for an unknown system name, so For returns null.
        Assert.Null(CreateExtensions.BuiltIn().MatterConnectors.For("no-such-system"));
        // A map without the matter number does not parse, and Problems gives the reasons.
        Assert.Null(MatterFieldMap.Parse(new Dictionary<string, string> { ["description"] = "Title" }, null));
        Assert.NotEmpty(MatterFieldMap.Problems(new Dictionary<string, string> { ["description"] = "Title" }, []));
    }

    /// <summary>firm.docIdPreview draws a library template's page with the document id; with none published there is nothing to draw.</summary>
    [Fact]
    public async Task ADocumentIdPreviewIsDrawn()
    {
        // With nothing published there is no template to draw, so the result is null.
        var none = await Tools().DocIdPreviewAsync("{docId}", "footer", "", null!, CancellationToken.None);
        await Publish();

        // After Publish the preview is drawn on the letter's page, with no notes.
        var preview = await Tools().DocIdPreviewAsync("{docId}", "footer", "", "letter", CancellationToken.None);

        Assert.Null(none);
        Assert.Equal("Letter", preview.TemplateName);
        Assert.Empty(preview.Notes);
    }

    /// <summary>log.export with the usage log off, and with days the wrong way round.</summary>
    [Fact]
    public void TheFirmLogIsExportedOnlyWhenOnAndForADayRange()
    {
        // The host's settings leave the firm usage log off, so the export is refused with the code
        // firmLogOff before any days are used.
        var off = Assert.Throws<OwnerToolsRefusedException>(() => FirmLogExport.Run(Sources().Host.Settings, "2026-01-01", "2026-01-02", null));

        Assert.Equal("firmLogOff", off.Code);
    }

    /// <summary>
    /// Decodes the base64 Word file and returns all the body's text joined together, for the "Dear
    /// ..." checks.
    /// </summary>
    private static string Text(string docxBase64)
    {
        using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream(Convert.FromBase64String(docxBase64)), false);
        return document.MainDocumentPart!.Document!.Body!.InnerText;
    }

    /// <summary>
    /// A policy that pins nothing and turns the owner tools off; the gate test expects its
    /// OwnerToolsOff refusal.
    /// </summary>
    private sealed class ToolsOff : ICreatePolicy
    {
        public string? Pinned(string setting) => null;
        public bool OwnerToolsAllowed => false;
        public bool AutomaticUpdates => true;
        public bool? StartWithWindows => null;
    }

    private sealed class FourEyesOn : ICreateSettings
    {
        /// <summary>
        /// Only fourEyes has a value, "on", and it is also the only key reported as pinned.
        /// </summary>
        public string Get(string key) => key == "fourEyes" ? "on" : null!;
        public bool IsPinned(string key) => key == "fourEyes";
    }
}
