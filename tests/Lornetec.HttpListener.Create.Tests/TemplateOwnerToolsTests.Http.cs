using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>
/// The owner-tools routes (/create/v1/admin/*), through OwnerToolsController built from the parts the listener
/// registers: a folder library catalogue, CreateSources' Systems and Host, the built-in extensions. The routes sit
/// behind the licence gate, so the controller is called directly; the licence asks the refusing licence server.
/// </summary>
public sealed class OwnerToolsHttpTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("owner-http-").FullName;
    private RefusingLicenceServer _server = null!;

    private string Templates => Path.Combine(_root, "templates");

    public async Task InitializeAsync()
    {
        _server = await RefusingLicenceServer.StartAsync();
        Directory.CreateDirectory(Templates);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    private OwnerToolsController Controller(IAppActions? app = null)
    {
        var sources = CreateSources.FromFolder(_root) with
        {
            Publisher = new FolderLibraryPublisher(Templates),
            App = app,
            Licence = new CreateLicenceService(new CreateLicenceDependencies
            {
                Http = new LicenseServerHttpClientProvider(_server.Address.ToString()),
            }),
        };
        var catalogue = TemplateCatalogue.Of(new TemplateLibraryFolder(Templates, Path.Combine(_root, "checked"), null));
        return new OwnerToolsController(catalogue, sources.Systems, sources.Host, CreateExtensions.BuiltIn());
    }

    /// <summary>A Word file saying "Dear " and then a content control tagged clientName, labelled Client name.</summary>
    internal static byte[] Letter(int paragraphs = 0)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(
                new Run(new Text("Dear ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new SdtRun(
                    new SdtProperties(new SdtAlias { Val = "Client name" }, new Tag { Val = "clientName" }, new SdtId { Val = 1 }),
                    new SdtContentRun(new Run(new Text("Client"))))),
                new SectionProperties()));
            var body = document.MainDocumentPart.Document.Body!;
            for (var at = 1; at < paragraphs; at++)
                body.InsertBefore(new Paragraph(new Run(new Text("Paragraph " + at))), body.LastChild);
        }

        return stream.ToArray();
    }

    private async Task Publish(string id, string name) =>
        await TemplatePublishing.PublishAsync(new FolderLibraryPublisher(Templates),
            new Template { Id = id, Name = name, Version = 1, Kind = "letter" }, Letter(), CancellationToken.None);

    private static T Body<T>(IActionResult result) => Assert.IsType<T>(Assert.IsType<OkObjectResult>(result).Value);

    /// <summary>GET admin/library lists the published template, a draft beside it, and that this library can be published to.</summary>
    [Fact]
    public async Task TheLibraryListingShowsPublishedTemplatesAndDrafts()
    {
        await Publish("letter", "Letter");
        var controller = Controller();
        Body<PrepareResult>(controller.Prepare("memo", new PrepareRequest { WordFileBase64 = Convert.ToBase64String(Letter()), Importer = "contentControls" }));

        var answer = await controller.Library(CancellationToken.None);

        var listing = Assert.IsType<LibraryListing>(Assert.IsType<OkObjectResult>(answer.Result).Value);
        Assert.True(listing.CanPublish);
        Assert.Equal(["letter", "memo"], listing.Templates.Select(template => template.Id));
        var (letter, memo) = (listing.Templates[0], listing.Templates[1]);
        Assert.Equal(("Letter", true, (int?)1, false), (letter.Name, letter.Offered, letter.Current, letter.Draft));
        Assert.Equal((false, true), (memo.Offered, memo.Draft));
    }

    /// <summary>
    /// A Word file's content control is found on prepare and, declared as a new question, asked by the draft;
    /// the question is then named, and a mis-read one stops being a question. A bad file and an unknown field are refused by kind.
    /// </summary>
    [Fact]
    public void PreparingAWordFileFindsItsQuestionsWhichCanBeNamedOrDropped()
    {
        var controller = Controller();
        var word = Convert.ToBase64String(Letter());

        var found = Body<PrepareResult>(controller.Prepare("letter", new PrepareRequest { WordFileBase64 = word }));
        Assert.Equal("contentControls", found.Importer);
        Assert.Equal(["clientName"], found.UndeclaredFields);

        var declared = Body<PrepareResult>(controller.Prepare("letter", new PrepareRequest
        {
            WordFileBase64 = word,
            Importer = "contentControls",
            NewQuestions = [new NewQuestion("clientName", "Client name", "text")],
        }));
        Assert.Empty(declared.UndeclaredFields);
        var draft = Assert.IsType<Template>(Assert.IsType<OkObjectResult>(controller.GetDraft("letter").Result).Value);
        Assert.Equal("Client name", Assert.Single(draft.Fields).Label);

        var named = Body<DraftSaved>(controller.RenameQuestion("letter", "clientName", new QuestionLabel { Label = "  Client's full name " }));
        Assert.Equal("Client's full name", Assert.Single(named.Form.Fields).Label);

        var dropped = Body<DraftSaved>(controller.NotAQuestion("letter", "clientName"));
        Assert.Empty(dropped.Form.Fields);

        Assert.IsType<UnprocessableEntityObjectResult>(controller.Prepare("letter", new PrepareRequest { WordFileBase64 = Convert.ToBase64String("not Word"u8.ToArray()), Importer = "contentControls" }));
        Assert.IsType<NotFoundObjectResult>(controller.NotAQuestion("letter", "clientName"));
        Assert.IsType<NotFoundObjectResult>(controller.GetDraft("memo").Result);
    }

    /// <summary>
    /// POST templates/{id}/open hands the app a copy of the library template to open in Word; without the app
    /// it is a 409, and a template the library doesn't hold is a 404.
    /// </summary>
    [Fact]
    public async Task OpeningATemplateInWordHandsTheAppACopyOfIt()
    {
        await Publish("letter", "Letter");
        var app = new SignedInApp("ann@firm.example");

        Assert.IsType<NoContentResult>(Controller(app).Open("letter"));

        var opened = Assert.Single(app.Opened);
        Assert.StartsWith("Letter.", Path.GetFileName(opened));
        using (var copy = WordprocessingDocument.Open(opened, false))
            Assert.Equal("Dear Client", copy.MainDocumentPart!.Document!.Body!.InnerText);
        Assert.IsType<ConflictObjectResult>(Controller().Open("letter"));
        Assert.IsType<NotFoundObjectResult>(Controller(app).Open("memo"));
        Directory.Delete(Path.GetDirectoryName(opened)!, recursive: true);
    }
}
