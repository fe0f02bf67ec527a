/*
 * Exercises clause search, placing, update checks, comparison, playbook positions, paragraph
 * matching and proposals through the two controllers. Everything runs over a temporary folder that
 * the constructor fills with template versions, a library identity file and a retired marker. Put
 * writes each version as a form JSON plus a Word file whose {slot} placeholders become tagged
 * content controls, so the controllers fill and compare real wording. FirmSays rewrites the firm
 * settings file between steps; this is how tests switch proposals on and add playbooks. Dispose
 * releases the licence service and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.Licensing.Activation.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>
/// The clause library and clause proposals, called on the controllers with the services CreateListener
/// gives them: the catalogue over a library folder, and the sources' host and systems. The licence gate stands in front of
/// these routes; these tests call past it and never pass it.
/// </summary>
public sealed class ClausesTests : IDisposable
{
    /// <summary>
    /// Static, so it is shared by every test in the class. It is written into the identity file,
    /// and requests naming any other library id are refused with libraryNotHere.
    /// </summary>
    private static readonly Guid LibraryId = Guid.NewGuid();
    private readonly string _root = Directory.CreateTempSubdirectory("clauses").FullName;
    private readonly CreateLicenceService _licence;
    private readonly CreateSources _sources;
    private readonly TemplateCatalogue _catalogue;

    /// <summary>
    /// Form fragment for both confidentiality versions. It starts with a comma because Put splices
    /// it straight after the kind property. Party is required and term defaults to "two years", and
    /// each field feeds the slot of the same name.
    /// </summary>
    private const string Fields = """
        ,"category":"confidentiality","fields":[{"id":"party","label":"Party","required":true},{"id":"term","label":"Term","default":"two years"}],
        "slots":{"party":{"field":"party"},"term":{"field":"term"}}
        """;
    private const string Indemnity = "The Supplier indemnifies the Customer against all losses arising from any breach of this agreement.";
    /// <summary>
    /// Wording of the fallback position of Indemnity, close enough to it that the position
    /// comparison finds some changes.
    /// </summary>
    private const string Capped = "The Supplier indemnifies the Customer against losses arising from any breach, capped at the fees paid.";

    /// <summary>
    /// Builds the library used by every test. It holds two confidentiality versions, with only the
    /// second flagged mustUpdate; a preferred indemnity whose capped fallback names it through
    /// positionOf; a letter-kind nda; and a retired clause.
    /// </summary>
    public ClausesTests()
    {
        string templates = Path.Combine(_root, "templates");
        Directory.CreateDirectory(templates);
        File.WriteAllText(Path.Combine(templates, LibraryIdentity.File), $$"""{"libraryId":"{{LibraryId}}","name":"Firm clauses"}""");
        Put("confidentiality", 1, "Confidentiality", "The {party} shall keep the information confidential for {term}.", more: Fields);
        Put("confidentiality", 2, "Confidentiality", "The {party} shall keep all information strictly confidential for {term}.",
            more: Fields + ""","mustUpdate":{"reason":"Wider duty"}""");
        Put("indemnity", 1, "Indemnity", Indemnity, more: ""","category":"liability","tags":["risk"],"negotiationNotes":"Offer this first." """);
        Put("indemnity-capped", 1, "Capped indemnity", Capped, more: ""","category":"liability","positionOf":"indemnity","position":"fallback" """);
        Put("nda", 1, "Mutual NDA", "This agreement is between the parties.", kind: "letter");
        Put("retired", 1, "Retired", "Gone wording.");
        // This must follow Put("retired", ...), which creates the retired folder that current.json
        // is written into.
        File.WriteAllText(Path.Combine(templates, "retired", "current.json"), """{"status":"retired","version":1}""");
        Directory.CreateDirectory(Path.Combine(_root, "library"));

        // Binds port 0 to obtain a free loopback port and then stops listening, so the licence
        // client points at an address with no listener behind it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A licence that is not licensed; the controllers never ask it.
        _licence = new CreateLicenceService(new CreateLicenceDependencies { Http = new LicenseServerHttpClientProvider($"http://127.0.0.1:{port}/") });
        // The sources read from the temporary folder. The with expression swaps in this licence
        // and a publisher aimed at the empty library folder, which is where proposals are written.
        _sources = CreateSources.FromFolder(_root) with
        {
            Licence = _licence,
            Publisher = new FolderLibraryPublisher(Path.Combine(_root, "library")),
        };
        _catalogue = TemplateCatalogue.Of(new TemplateLibraryFolder(templates, Path.Combine(_root, "checked"), null));
    }

    public void Dispose()
    {
        _licence.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>One template version: its form, and a Word file holding the wording with each {slot} as a tagged content control.</summary>
    private void Put(string id, int version, string name, string wording, string kind = "clause", string more = "", string library = "templates")
    {
        // Versions live under <library>/<id>/versions/<n>. The library argument is a folder under
        // the root and defaults to templates, the folder the catalogue reads.
        string folder = Path.Combine(_root, library, id, "versions", version.ToString());
        Directory.CreateDirectory(folder);
        // The more text is inserted raw before the closing brace, so it must be empty or begin
        // with a comma.
        File.WriteAllText(Path.Combine(folder, Template.FormFile), $$"""{"id":"{{id}}","version":{{version}},"name":"{{name}}","kind":"{{kind}}"{{more}}}""");
        using WordprocessingDocument document = WordprocessingDocument.Create(Path.Combine(folder, Template.WordTemplateFile), WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(new Body(Paragraph(id, wording)));
    }

    /// <summary>
    /// Because the pattern has a capture group, Regex.Split keeps the {slot} tokens: "The {party}
    /// shall" splits into "The ", "{party}" and " shall". Empty pieces at the edges are dropped.
    /// Each token becomes a content control tagged SlotTag.Of(id, name) that shows "[party]". The
    /// other pieces keep their spaces through Preserve.
    /// </summary>
    private static Paragraph Paragraph(string id, string wording) => new(Regex.Split(wording, @"(\{\w+\})").Where(part => part.Length > 0)
        .Select(part => part.StartsWith('{')
            ? (OpenXmlElement)new SdtRun(new SdtProperties(new Tag { Val = SlotTag.Of(id, part[1..^1]) }),
                new SdtContentRun(new Run(new Text($"[{part[1..^1]}]"))))
            : new Run(new Text(part) { Space = SpaceProcessingModeValues.Preserve })));

    /// <summary>
    /// Packs plain paragraphs into an in-memory Word document and returns it as a Flat OPC string,
    /// the form in which proposals take their selected text.
    /// </summary>
    private static string FlatOpc(params string[] paragraphs)
    {
        using MemoryStream stream = new();
        using WordprocessingDocument document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(text => new Paragraph(new Run(new Text(text))))));
        return document.ToFlatOpcString();
    }

    private ClausesController Clauses() => new(_catalogue, _sources.Host);

    private ProposalsController Proposals(CreateSources? sources = null)
    {
        sources ??= _sources;
        // Sources can be overridden per call, as the noLibrary case does by removing the
        // publisher. The controller also gets a DefaultHttpContext.
        return new(_catalogue, sources.Host, sources.Systems) { ControllerContext = new() { HttpContext = new DefaultHttpContext() } };
    }

    /// <summary>
    /// The ! assumes FromFolder set a firm settings path. Every later controller read sees what was
    /// written here.
    /// </summary>
    private void FirmSays(FirmSettingsDocument firm) => File.WriteAllText(_sources.FirmSettingsPath!, FirmSettings.ToJson(firm));

    /// <summary>
    /// Answers for both confidentiality fields. Filled into version 2 they give FilledV2.
    /// </summary>
    private static readonly AnswerDto[] Acme =
        [new AnswerDto { FieldId = "party", Value = "Recipient" }, new AnswerDto { FieldId = "term", Value = "two years" }];

    private const string FilledV2 = "The Recipient shall keep all information strictly confidential for two years.";

    /// <summary>
    /// Fails the test unless the result is an ObjectResult whose value has the type asked for.
    /// </summary>
    private static T Body<T>(IActionResult result) => Assert.IsType<T>(Assert.IsAssignableFrom<ObjectResult>(result).Value);

    /// <summary>
    /// For refusals: checks the status code and returns the CreateError's code string.
    /// </summary>
    private static string Code(IActionResult result, int status)
    {
        ObjectResult refused = Assert.IsAssignableFrom<ObjectResult>(result);
        Assert.Equal(status, refused.StatusCode);
        return Assert.IsType<CreateError>(refused.Value).Code;
    }

    [Fact]
    public void SearchFindsAClauseWithItsPositionsUnderIt()
    {
        // Searching "indemnity" finds the preferred clause. Its capped fallback appears nested
        // under Positions, not as its own entry, and the letter-kind nda is not listed.
        PaneClauseList found = Body<PaneClauseList>(Clauses().List("indemnity", null, null, null));

        PaneClause indemnity = found.Clauses[0];
        // Position comes back as "preferred" although the indemnity form sets none.
        Assert.Equal(("indemnity", "preferred", "Offer this first."), (indemnity.Id, indemnity.Position, indemnity.NegotiationNotes));
        Assert.Equal(Indemnity, indemnity.Text);
        PaneClausePosition capped = Assert.Single(indemnity.Positions);
        Assert.Equal(("indemnity-capped", "fallback"), (capped.Id, capped.Position));
        Assert.DoesNotContain(found.Clauses, clause => clause.Id is "indemnity-capped" or "nda");
    }

    [Fact]
    public void ListFiltersByKindTagAndLimitButCountsCategoriesAndTagsBeforeFiltering()
    {
        ClausesController clauses = Clauses();
        // With no filters only the two top-level clauses are listed; the fallback, the letter and
        // the retired clause are left out.
        PaneClauseList all = Body<PaneClauseList>(clauses.List(null, null, null, null));
        Assert.Equal(new[] { "confidentiality", "indemnity" }, all.Clauses.Select(clause => clause.Id));
        PaneClause confidentiality = all.Clauses[0];
        // The listing shows the highest version, 2, with its mustUpdate reason. Fields are given
        // as labels, not ids.
        Assert.Equal((2, "Wider duty", false), (confidentiality.Version, confidentiality.MustUpdate, confidentiality.Terms));
        Assert.Equal(new[] { "Party", "Term" }, confidentiality.Fields);
        // Positions is null, not empty, for a clause that has no family.
        Assert.Null(confidentiality.Positions);

        PaneClauseList standard = Body<PaneClauseList>(clauses.List(null, null, ClausesController.StandardKind, null));
        Assert.Equal("indemnity", Assert.Single(standard.Clauses).Id);
        // Here StandardKind picks indemnity, which has no fields, and QuestionsKind picks
        // confidentiality, which has.
        Assert.Equal("confidentiality", Assert.Single(Body<PaneClauseList>(clauses.List(null, null, ClausesController.QuestionsKind, null)).Clauses).Id);
        // The tag goes in a fifth argument. It is trimmed and matched regardless of case, so "
        // RISK " finds "risk".
        Assert.Equal("indemnity", Assert.Single(Body<PaneClauseList>(clauses.List(null, null, null, null, " RISK ")).Clauses).Id);

        // With the liability category and a limit of 1, exactly one clause matches, so More is 0.
        // Unfiltered with a limit of 1, one clause is left over, so More is 1.
        PaneClauseList limited = Body<PaneClauseList>(clauses.List(null, "liability", null, 1));
        Assert.Equal(("indemnity", 0), (Assert.Single(limited.Clauses).Id, limited.More));
        Assert.Equal(1, Body<PaneClauseList>(clauses.List(null, null, null, 1)).More);
        // Categories are counted before the category filter, which is why confidentiality is still
        // counted here.
        Assert.Equal(new[] { new CategoryCount("confidentiality", 1), new CategoryCount("liability", 1) }, limited.Categories.OrderBy(count => count.Category));
        Assert.Equal(new[] { new TagCount("risk", 1) }, limited.Tags);
    }

    [Fact]
    public void PlacingAClauseFillsItsSlotsInATaggedRegionAndDefaultsWhatIsUnanswered()
    {
        // Only party is answered, so term takes its form default.
        PlacedClause placed = Body<PlacedClause>(Clauses().Placed("confidentiality", new ClauseAtCursorRequest
        {
            Answers = [new AnswerDto { FieldId = "party", Value = "Recipient" }],
        }));

        // With no version asked for, the latest (2) is placed, and its OOXML carries the ClauseTag
        // for that version.
        Assert.Equal(("confidentiality", 2), (placed.ClauseId, placed.Version));
        Assert.Contains(ClauseTag.Of("confidentiality", 2), placed.Ooxml);
        Assert.Contains("Recipient", placed.Ooxml);
        Assert.Contains("two years", placed.Ooxml);
        // Only the defaulted field is reported, with "default" as its source.
        AnswerDto defaulted = Assert.Single(placed.Defaulted);
        Assert.Equal(("term", "two years", "default"), (defaulted.FieldId, defaulted.Value, defaulted.Source));
    }

    [Fact]
    public void AClauseIsLookedUpOnlyInTheDocumentsLibraryAndAnUnheldLibraryIsAConflict()
    {
        ClausesController clauses = Clauses();
        // An explicit version together with the matching LibraryId places version 1. From =
        // "search" alone places the latest.
        Assert.Equal(1, Body<PlacedClause>(clauses.Placed("confidentiality", new ClauseAtCursorRequest { ClauseVersion = 1, LibraryId = LibraryId.ToString() })).Version);
        Assert.Equal(2, Body<PlacedClause>(clauses.Placed("confidentiality", new ClauseAtCursorRequest { From = "search" })).Version);
        // A letter is not a clause, so nda is refused exactly like an id that does not exist.
        Assert.Equal("templateNotFound", Code(clauses.Placed("nda", new ClauseAtCursorRequest()), 404));
        Assert.Equal("templateNotFound", Code(clauses.Placed("missing", new ClauseAtCursorRequest()), 404));

        string elsewhere = Guid.NewGuid().ToString();
        // Each clause route refuses a foreign LibraryId with 409 before doing anything else.
        Assert.Equal("libraryNotHere", Code(Clauses().Placed("confidentiality", new ClauseAtCursorRequest { LibraryId = elsewhere }), 409));
        Assert.Equal("libraryNotHere", Code(Clauses().Updates(new ClauseUpdatesRequest { LibraryId = elsewhere }), 409));
        Assert.Equal("libraryNotHere", Code(Clauses().Compare("indemnity", new ClauseCompareRequest { LibraryId = elsewhere }), 409));
        Assert.Equal("libraryNotHere", Code(Clauses().Check(new ClauseCheckRequest { LibraryId = elsewhere }), 409));
        Assert.Equal("libraryNotHere", Code(Clauses().Positions(new ClausePositionsRequest { LibraryId = elsewhere }), 409));
    }

    [Fact]
    public void WithSeveralLibrariesAClauseReachesADocumentFromAnotherUnlessItsLibraryHasOneUnderTheSameId()
    {
        // A second library folder under the same root: its own confidentiality, and a warranty the
        // primary library lacks.
        Put("confidentiality", 1, "Team confidentiality", "The parties keep everything they learn secret forever.", library: "team");
        Put("warranty", 1, "Warranty", "The goods will be fit for purpose and of merchantable quality on delivery.", library: "team");
        string team = Path.Combine(_root, "team");
        // The existing primary member stays first. The team member has its own checked folder.
        TemplateCatalogue catalogue = new([_catalogue.Primary,
            new TemplateCatalogue.Member(new LibraryEntry("team", team, "Team", null, false, null), new TemplateLibraryFolder(team, Path.Combine(_root, "checked-team"), "team"))]);

        PaneClauseList all = Body<PaneClauseList>(new ClausesController(catalogue, _sources.Host).List(null, null, null, null));
        // Team clauses are listed with "@team" after the id and the team's display name. Primary
        // clauses keep bare ids and the name from the identity file.
        Assert.Contains(all.Clauses, clause => clause is { Id: "warranty@team", Library: "Team" });
        Assert.Contains(all.Clauses, clause => clause is { Id: "confidentiality", Library: "Firm clauses" });

        // The warranty resolves by bare id or with the suffix. confidentiality@team is refused
        // with clauseClash because the document's own library already has a confidentiality.
        Assert.Equal("warranty", Body<PlacedClause>(new ClausesController(catalogue, _sources.Host).Placed("warranty", new ClauseAtCursorRequest())).ClauseId);
        Assert.Equal("warranty", Body<PlacedClause>(new ClausesController(catalogue, _sources.Host).Placed("warranty@team", new ClauseAtCursorRequest())).ClauseId);
        Assert.Equal("clauseClash", Code(new ClausesController(catalogue, _sources.Host).Placed("confidentiality@team", new ClauseAtCursorRequest()), 409));
    }

    [Fact]
    public void UpdatesAndCheckReportPlacedClausesTheLibraryHasMovedPast()
    {
        // Indemnity is placed at its current version, so it is omitted. Confidentiality is
        // reported: placed 1, current 2, with the mustUpdate flag and its reason.
        ClauseUpdate update = Assert.Single(Body<ClauseUpdates>(Clauses().Updates(new ClauseUpdatesRequest
        {
            Clauses = new Dictionary<string, int> { ["confidentiality"] = 1, ["indemnity"] = 1 },
        })).Updates);
        Assert.Equal(("confidentiality", 1, 2, true, "Wider duty"), (update.Clause, update.Placed, update.Current, update.MustUpdate, update.Reason));

        ClauseCheckReport report = Body<ClauseCheckReport>(Clauses().Check(new ClauseCheckRequest
        {
            Clauses = [new HeldClause { ClauseId = "confidentiality", Version = 2, Text = FilledV2 }],
            Answers = Acme,
        }));
        // Held text identical to version 2 filled with Acme's answers reads Unchanged.
        Assert.Equal(ClauseCheck.Unchanged, Assert.Single(report.Clauses).Status);
    }

    [Fact]
    public void CheckTellsEditedOutOfDateAndEachWayAClauseIsNotInTheLibrary()
    {
        // Five held clauses: version 2 with "strictly " removed, the exact version 1 text, version
        // 9 which the library lacks, the retired clause, and an id the library has never had.
        ClauseCheckReport report = Body<ClauseCheckReport>(Clauses().Check(new ClauseCheckRequest
        {
            Clauses =
            [
                new HeldClause { ClauseId = "confidentiality", Version = 2, Text = FilledV2.Replace("strictly ", "") },
                new HeldClause { ClauseId = "confidentiality", Version = 1, Text = "The Recipient shall keep the information confidential for two years." },
                new HeldClause { ClauseId = "confidentiality", Version = 9, Text = FilledV2 },
                new HeldClause { ClauseId = "retired", Version = 1, Text = "Gone wording." },
                new HeldClause { ClauseId = "unheard", Version = 1, Text = "Anything." },
            ],
            Answers = Acme,
        }));

        Assert.Equal(new[] { ClauseCheck.Edited, ClauseCheck.OutOfDate, ClauseCheck.NotInLibrary, ClauseCheck.NotInLibrary, ClauseCheck.NotInLibrary },
            report.Clauses.Select(result => result.Status));
        // The three NotInLibrary results differ only in Why; the first two results give no Why.
        Assert.Equal(new[] { null, null, ClauseCheck.VersionMissing, ClauseCheck.Retired, ClauseCheck.Unknown }, report.Clauses.Select(result => result.Why));
        // The edited clause's segments carry the removed word as a deleted segment.
        Assert.Equal("strictly", Assert.Single(report.Clauses[0].Segments!, segment => segment.Kind == "deleted").Text.Trim());
        // An OutOfDate result carries an Update that names the current version.
        Assert.Equal(2, report.Clauses[1].Update!.Current);
        Assert.Equal(new ClauseCheckCounts(5, 0, 1, 1, 3), report.Counts);
    }

    [Fact]
    public void CompareRedlinesOneVersionAgainstAnotherFilledWithTheSameAnswers()
    {
        // Both versions are filled with the same answers before the diff.
        ClauseCompared compared = Body<ClauseCompared>(Clauses().Compare("confidentiality", new ClauseCompareRequest { From = 1, To = 2, Answers = Acme }));

        Assert.Equal((1, 2, "version"), (compared.From, compared.To, compared.Against));
        // Joining every segment that is not inserted rebuilds filled version 1, and joining every
        // segment that is not deleted rebuilds FilledV2.
        Assert.Equal("The Recipient shall keep the information confidential for two years.",
            string.Concat(compared.Segments.Where(segment => segment.Kind != "inserted").Select(segment => segment.Text)));
        Assert.Equal(FilledV2, string.Concat(compared.Segments.Where(segment => segment.Kind != "deleted").Select(segment => segment.Text)));
    }

    [Fact]
    public void CompareTakesHeldTextOrAPositionOfTheSameClauseOnly()
    {
        ClausesController clauses = Clauses();
        // Held text that differs from filled version 2 only by the angle brackets around
        // "Recipient" yields zero changes against "document".
        ClauseCompared held = Body<ClauseCompared>(clauses.Compare("confidentiality", new ClauseCompareRequest { Text = "The <Recipient> shall keep all information strictly confidential for two years.", Answers = Acme }));
        Assert.Equal(("document", 0), (held.Against, held.Changes));

        // Other must be a position of the same clause: the capped fallback is accepted and gives a
        // nonzero change count.
        ClauseCompared position = Body<ClauseCompared>(clauses.Compare("indemnity", new ClauseCompareRequest { Other = "indemnity-capped" }));
        Assert.Equal(("clause", "indemnity-capped", "Capped indemnity"), (position.Against, position.OtherClauseId, position.OtherName));
        Assert.True(position.Changes > 0);

        // A clause outside the family is refused with 400 notAPosition. A missing version (From =
        // 7) or an unknown Other gives 404.
        Assert.Equal("notAPosition", Code(clauses.Compare("indemnity", new ClauseCompareRequest { Other = "confidentiality" }), 400));
        Assert.Equal("templateVersionNotFound", Code(clauses.Compare("confidentiality", new ClauseCompareRequest { From = 7 }), 404));
        Assert.Equal("templateVersionNotFound", Code(clauses.Compare("indemnity", new ClauseCompareRequest { Other = "missing" }), 404));
    }

    [Fact]
    public void PositionsGiveEachFamilyMemberItsPlaybookVerdict()
    {
        // The playbook applies to the nda template. It names both indemnity positions, makes
        // indemnity the standard, and sends the capped fallback to an approver.
        FirmSays(new FirmSettingsDocument
        {
            Playbooks =
            [
                new Playbook
                {
                    Id = "commercial", Name = "Commercial", Templates = ["nda"],
                    Rules = [new PlaybookRule { Topic = "Indemnity", Named = ["indemnity", "indemnity-capped"], Standard = "indemnity",
                        NeedsApproval = [new PlaybookApproval("indemnity-capped", "Head of Litigation")] }],
                },
            ],
        });

        // Only indemnity-capped belongs to a family, so confidentiality yields no entry.
        HeldPositions held = Body<HeldPositions>(Clauses().Positions(new ClausePositionsRequest
        {
            TemplateId = "nda",
            Clauses = new Dictionary<string, int> { ["indemnity-capped"] = 1, ["confidentiality"] = 2 },
        }));

        HeldPosition capped = Assert.Single(held.Positions);
        // Preferred points at the family's preferred clause, and the verdict names the approver.
        Assert.Equal(("indemnity-capped", "fallback", "indemnity"), (capped.ClauseId, capped.Position, capped.Preferred.Id));
        Assert.Equal((Playbooks.NeedsApproval, "Head of Litigation"), (capped.Playbook.Verdict, capped.Playbook.By));
        // Members lists the whole family, each member with its own verdict, the preferred one
        // first.
        Assert.Equal(new[] { ("indemnity", Playbooks.Standard), ("indemnity-capped", Playbooks.NeedsApproval) },
            capped.Members.Select(member => (member.ClauseId, member.Playbook.Verdict)));
    }

    [Fact]
    public void MatchReadsEachParagraphAgainstTheLibraryClauses()
    {
        // Three candidates: the exact indemnity wording, the same wording with one phrase changed,
        // and a short sentence.
        ParagraphMatchReport report = Body<ParagraphMatchReport>(Clauses().Match(new ParagraphMatchRequest
        {
            Candidates =
            [
                new ParagraphCandidate { Start = 0, End = 10, Text = Indemnity },
                new ParagraphCandidate { Start = 10, End = 20, Text = Indemnity.Replace("all losses", "every loss") },
                new ParagraphCandidate { Start = 20, End = 30, Text = "Too short to read." },
            ],
        }));

        // The third candidate gets no match and is counted as not in the library.
        Assert.Equal(new[] { "indemnity", "indemnity", null }, report.Candidates.Select(result => result.Match?.ClauseId));
        Assert.Equal(new[] { ParagraphMatch.Unchanged, ParagraphMatch.Edited }, report.Candidates.Take(2).Select(result => result.Match!.Reads));
        Assert.Equal((3, 1, 1, 1), (report.Counts.Candidates, report.Counts.Unchanged, report.Counts.Edited, report.Counts.NotInLibrary));
    }

    [Fact]
    public async Task AProposalIsReadThenSentIntoTheLibrarysProposalsFolder()
    {
        FirmSays(new FirmSettingsDocument { Proposals = "on" });
        ProposalsController proposals = Proposals();
        // With proposals switched on, Status(check: true) reports On with no refusal.
        ProposalsStatus status = Assert.IsType<ProposalsStatus>(Assert.IsType<OkObjectResult>((await proposals.Status(check: true)).Result).Value);
        Assert.Equal((true, null), (status.On, status.Refusal));

        string ooxml = FlatOpc("4.2 Indemnity.", Indemnity);
        ProposalRead read = Assert.IsType<ProposalRead>(Assert.IsType<OkObjectResult>(proposals.Read(new ProposalReadRequest { Ooxml = ooxml }).Result).Value);
        // Paragraphs are joined with "\n" for Preview. The heading "4.2 Indemnity." gives the name
        // "Indemnity" without its number or full stop, and Like points at the library clause the
        // wording matches.
        Assert.Equal(("4.2 Indemnity.\n" + Indemnity, "Indemnity", "indemnity"), (read.Preview, read.Name, read.Like?.Id));

        // The name is stored trimmed, as the record read below shows.
        IActionResult sent = await proposals.Propose(new ProposalRequest { Name = " Better indemnity ", VersionOf = "indemnity", Ooxml = ooxml });
        string id = Assert.IsType<ProposalSent>(Assert.IsAssignableFrom<ObjectResult>(sent).Value).Id;
        Assert.Equal(201, ((ObjectResult)sent).StatusCode);
        // A sent proposal gets its own folder, named by its id, under the publisher's proposals
        // folder. The folder holds the Word file and a JSON record.
        string folder = Path.Combine(_root, "library", LibraryProposals.Folder, id);
        Assert.True(File.Exists(Path.Combine(folder, LibraryProposals.WordFile)));
        using JsonDocument record = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, LibraryProposals.RecordFile)));
        Assert.Equal("Better indemnity", record.RootElement.GetProperty("name").GetString());
        Assert.Equal("indemnity", record.RootElement.GetProperty("versionOf").GetString());
    }

    [Fact]
    public async Task AProposalIsRefusedAtTheFirstCheckItFails()
    {
        string ooxml = FlatOpc(Indemnity);
        // With proposals off, the request is refused first with proposalsOff, and Status reports
        // On as false.
        Assert.Equal("proposalsOff", Code(await Proposals().Propose(new ProposalRequest { Name = "x", Ooxml = ooxml }), 409));
        Assert.False(Assert.IsType<ProposalsStatus>(Assert.IsType<OkObjectResult>((await Proposals().Status()).Result).Value).On);

        FirmSays(new FirmSettingsDocument { Proposals = "on" });
        ProposalsController proposals = Proposals();
        // Once proposals are on, each request fails one check: an unknown kind, a blank name, a
        // VersionOf that is not a clause, unreadable OOXML, whitespace-only text, one word over
        // MaxWords, and no publisher.
        Assert.Equal("proposalKindUnknown", Code(await proposals.Propose(new ProposalRequest { Kind = "template", Name = "x", Ooxml = ooxml }), 400));
        Assert.Equal("nameMissing", Code(await proposals.Propose(new ProposalRequest { Name = " ", Ooxml = ooxml }), 422));
        Assert.Equal("clauseNotFound", Code(await proposals.Propose(new ProposalRequest { Name = "x", VersionOf = "nda", Ooxml = ooxml }), 422));
        Assert.Equal("selectionUnreadable", Code(await proposals.Propose(new ProposalRequest { Name = "x", Ooxml = "<not a package/>" }), 422));
        Assert.Equal("selectionEmpty", Code(await proposals.Propose(new ProposalRequest { Name = "x", Ooxml = FlatOpc("  ") }), 422));
        Assert.Equal("selectionTooLong", Code(await proposals.Propose(new ProposalRequest { Name = "x", Ooxml = FlatOpc(string.Join(' ', Enumerable.Repeat("word", ProposalsController.MaxWords + 1))) }), 422));
        Assert.Equal("noLibrary", Code(await Proposals(_sources with { Publisher = null }).Propose(new ProposalRequest { Name = "x", Ooxml = ooxml }), 409));
        // None of the refusals wrote anything: the proposals folder was never created.
        Assert.False(Directory.Exists(Path.Combine(_root, "library", LibraryProposals.Folder)));
    }

    [Fact]
    public void AReadPreviewIsCutAt600CharactersAndALongFirstLineGivesNoName()
    {
        FirmSays(new FirmSettingsDocument { Proposals = "on" });
        // 100 words of "wording" joined by spaces: 799 characters, every eighth of them a space.
        string line = string.Join(' ', Enumerable.Repeat("wording", 100));
        ProposalRead read = Assert.IsType<ProposalRead>(Assert.IsType<OkObjectResult>(Proposals().Read(new ProposalReadRequest { Ooxml = FlatOpc(line) }).Result).Value);

        // 600 is exactly 75 lots of "wording ", so line[..600] ends in a space. TrimEnd drops that
        // space before the ellipsis is added.
        Assert.Equal(line[..600].TrimEnd() + "…", read.Preview);
        // A first line this long gives no name, and no Like either.
        Assert.Null(read.Name);
        Assert.Null(read.Like);
        // A first line of only "(3)" gives no name either.
        Assert.Null(Assert.IsType<ProposalRead>(Assert.IsType<OkObjectResult>(Proposals().Read(new ProposalReadRequest { Ooxml = FlatOpc("(3)", Indemnity) }).Result).Value).Name);
    }
}
