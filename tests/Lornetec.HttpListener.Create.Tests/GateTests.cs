/*
 * Tests three paths over a small template library written to a temporary folder. The template gate
 * fills a version's Word file with each fixture's answers and checks the text. The thumbnail
 * answers and route serve a version's picture. The migration import detects a marker style and
 * layers several importers over one Word file. Library() writes version 1 of "letter", and each
 * test reads it back through TemplateLibraryFolder or TemplateCatalogue.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>The template gate, a migration's layered Word import and a version's thumbnail route.</summary>
public sealed class GateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance per test, so each test gets its own folder and the thumbnail
    /// one test writes never reaches another.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gate").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A library folder holding version 1 of "letter": "Dear {client}." with the client asked.</summary>
    private TemplateLibraryFolder Library()
    {
        string version = Path.Combine(_root, "templates", "letter", "versions", "1");
        Directory.CreateDirectory(version);
        // One required field, client, and one slot, s1, bound to it, so the gate and the
        // thumbnails each have exactly one answer to place.
        File.WriteAllText(Path.Combine(version, Template.FormFile),
            """{"id":"letter","version":1,"name":"Letter","fields":[{"id":"client","label":"Client","required":true}],"slots":{"s1":{"field":"client"}}}""");
        // The control tagged SlotTag.Of("letter", "s1") sits between "Dear " and "."; Preserve
        // keeps the trailing space, so "Acme Ltd" fills it to read "Dear Acme Ltd.".
        File.WriteAllBytes(Path.Combine(version, Template.WordTemplateFile), DocxTests.Docx(new Paragraph(
            new Run(new Text("Dear ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
            new SdtRun(new SdtProperties(new SdtAlias { Val = "Client" }, new Tag { Val = SlotTag.Of("letter", "s1") }),
                new SdtContentRun(new Run(new Text("Client")))),
            new Run(new Text(".")))));
        return new TemplateLibraryFolder(Path.Combine(_root, "templates"), Path.Combine(_root, "checked"), null);
    }

    [Fact]
    public void GatePassesAFixtureItsDocumentHoldsAndFailsOneItsDocumentBreaks()
    {
        TemplateLibraryFolder library = Library();
        Template version = library.Find("letter", 1)!;
        TemplateGateFixture holds = new()
        {
            Name = "acme", Answers = new Dictionary<string, string> { ["client"] = "Acme Ltd" }, Expect = ["Dear Acme Ltd."],
        };
        // "Bob" gives "Dear Bob.", which lacks the expected "Acme" and contains the absent "Bob",
        // so this fixture raises two problems.
        TemplateGateFixture breaks = new()
        {
            Name = "bob", Answers = new Dictionary<string, string> { ["client"] = "Bob" }, Expect = ["Acme"], Absent = ["Bob"],
        };

        // A fixed clock and an empty replay plan keep the run to the template check and the two
        // fixtures.
        TemplateGateResult result = new TemplateGate(library, DateTimeOffset.UnixEpoch)
            .Run(version, [holds, breaks], new TemplateGateReplayPlan([], [], "nothing to replay"));

        Assert.Equal("template", result.Rows[0].Id);
        Assert.Equal("pass", result.Rows[0].Opens);
        TemplateGateRow passed = result.Rows.Single(row => row.Id == "fixture:acme");
        Assert.Equal(("pass", "pass", "pass"), (passed.Made, passed.Expected, passed.Opens));
        Assert.Empty(passed.Problems);
        TemplateGateRow failed = result.Rows.Single(row => row.Id == "fixture:bob");
        // The document is still made; only the text check fails, with its problems in
        // Expect-then-Absent order.
        Assert.Equal(("pass", "fail"), (failed.Made, failed.Expected));
        Assert.Equal(["It does not say “Acme”.", "It says “Bob”, which it should not."],
            failed.Problems.Select(problem => problem.Message));
        // One failing fixture fails the whole run, while Fixtures still counts both.
        Assert.False(result.Passed);
        Assert.Equal(2, result.Fixtures);
    }

    [Fact]
    public void ThumbnailAnswersAreTheLabelsInBracketsUnlessAFixtureAndItsMattersPrefillGiveThem()
    {
        TemplateLibraryFolder library = Library();
        Template version = library.Find("letter", 1)!;
        List<string?> matters = [];
        IReadOnlyDictionary<string, string> Prefill(Template form, string? matter)
        {
            matters.Add(matter);
            // Without a matter nothing is prefilled; with one, client and an extra ref key come
            // back.
            return matter is null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["client"] = "of " + matter, ["ref"] = matter };
        }

        // No fixture and an empty prefill leave the field's label in square brackets.
        Assert.Equal(new Dictionary<string, string> { ["client"] = "[Client]" }, TemplateThumbnails.Answers(version, library, null, Prefill));
        TemplateGateFixture fixture = new() { Matter = "M-1", Answers = new Dictionary<string, string> { ["client"] = "Acme Ltd" } };
        // The fixture's "Acme Ltd" beats the prefilled "of M-1", while ref, which the fixture does
        // not give, still comes through from the prefill.
        Assert.Equal(new Dictionary<string, string> { ["client"] = "Acme Ltd", ["ref"] = "M-1" }, TemplateThumbnails.Answers(version, library, fixture, Prefill));
        Assert.Equal([null, "M-1"], matters);
    }

    [Fact]
    public void MigrationReadsTypedMarkersAndLayersInThePrecedentBlanksBesideThem()
    {
        byte[] docx = DocxTests.Docx(
            new Paragraph(new Run(new Text("Client: #[Client name]#"))),
            new Paragraph(new Run(new Text("Matter: [Matter number]"))));

        DetectedFormat format = MigrationFormats.Detect("Letter.docx", docx, [], _ => null);
        Assert.Equal(MigrationFormats.TypedMarkers, format.Id);
        ITemplateImporter[] importers = [.. CreateExtensions.BuiltIn().Importers.Importers];
        // The importer mapped to the detected format goes first; the whole built-in list is handed
        // on so the others can layer over its result.
        ITemplateImporter first = importers.Single(importer => importer.Id == MigrationFormats.ImporterFor(format.Id));

        ImportResult result = LayeredImport.Import(first, docx, new ImportContext { TemplateId = "letter", FileName = "Letter.docx" }, importers);

        Assert.Equal(2, result.Form!.Fields.Count);
        Assert.Contains(result.Form.Fields, field => field.Label == "Client name");
        Assert.Contains(result.Form.Fields, field => field.Label.StartsWith("Matter number", StringComparison.Ordinal));
        // The layers' own findings stay, and the mark adds what the file showed at the places.
        Assert.Contains(result.Findings, finding => finding.Text == "Carried 1 place to fill in");
        // The mark's note is the last finding, after the layers' own.
        ImportNote marked = result.Findings[^1];
        Assert.Equal(("question", ImportConfidence.Carried), (marked.Kind, marked.Confidence));
        Assert.Equal("Read 2 questions where Letter.docx had text to fill in", marked.Text);
        // Places are joined in document order with "; ", each marker exactly as written.
        Assert.Equal("#[Client name]#; [Matter number]", marked.Excerpt);
    }

    [Fact]
    public void ThumbnailRouteServesTheVersionsPictureAndOtherwiseSaysNoContentOrNotFound()
    {
        TemplateCatalogue templates = TemplateCatalogue.Of(Library());
        // A fresh controller per request, each with its own DefaultHttpContext, so the headers a
        // request sets can be read back.
        TemplateThumbnailsController Controller() => new(templates)
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() },
        };

        // The version exists but has no picture yet, which answers 204 rather than 404.
        Assert.IsType<NoContentResult>(Controller().Get("letter", 1, "small"));

        Template version = templates.Find("letter", 1)!;
        File.WriteAllBytes(TemplateThumbnails.PathOf(version, small: true), [0x89, 0x50, 0x4E, 0x47]);
        TemplateThumbnailsController served = Controller();
        // The size is matched regardless of case, so "SMALL" finds the small picture.
        PhysicalFileResult small = Assert.IsType<PhysicalFileResult>(served.Get("letter", 1, "SMALL"));
        Assert.Equal(Path.Combine(version.Directory, "thumbnail-small.png"), small.FileName);
        Assert.Equal("image/png", small.ContentType);
        Assert.Equal("private, max-age=86400", served.Response.Headers.CacheControl.ToString());
        // With no size given, nothing is served even though the small picture now exists.
        Assert.IsType<NoContentResult>(Controller().Get("letter", 1, null!));

        NotFoundObjectResult missing = Assert.IsType<NotFoundObjectResult>(Controller().Get("letter", 2));
        Assert.Equal("templateVersionNotFound", Assert.IsType<CreateError>(missing.Value).Code);
    }
}
