/*
 * Tests TemplateOwnerTools directly over temp folders: the library listing, deleting drafts,
 * refusals, four-eyes approval of a retirement, a cancelled publish, and marking parts on a draft.
 * Tools builds it over an in-memory Library fake and a CreateSystems with only the drafts folder
 * and aids file set, so nothing can be published. Owner builds it the way the listener's sources
 * do, with a folder publisher and catalogue over one library folder, four-eyes pinned on and a
 * SignedInApp. Drafts live in root/drafts/{id}, with the form at DraftForm.
 */
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>The owner tools' library listing, drafts and refusals, over folders on disk and no library to publish to.</summary>
public sealed class TemplateOwnerToolsTests : IDisposable
{
    /// <summary>
    /// A fresh temp root per test instance, removed in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("owner-tools-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The published versions this computer holds, one folder per template id under Root.</summary>
    private sealed class Library(string root, params Template[] versions) : ITemplateLibrary
    {
        public string Root => root;
        /// <summary>
        /// Each id once, in order of first appearance.
        /// </summary>
        public IReadOnlyList<string> Ids => versions.Select(version => version.Id).Distinct().ToList();
        /// <summary>
        /// The highest version of the id, or null when there is none, since MaxBy returns null on
        /// an empty sequence of reference types.
        /// </summary>
        public Template? Find(string id) => versions.Where(version => version.Id == id).MaxBy(version => version.Version);
        /// <summary>
        /// Only an exact id and version match, else null.
        /// </summary>
        public Template? Find(string id, int version) => versions.FirstOrDefault(found => found.Id == id && found.Version == version);
        /// <summary>
        /// Versions of the id in ascending order, empty when there are none.
        /// </summary>
        public IReadOnlyList<int> Versions(string id) => versions.Where(version => version.Id == id).Select(version => version.Version).Order().ToList();
        /// <summary>
        /// The versions are fixed at construction, so there is nothing to reload.
        /// </summary>
        public void Refresh() { }
    }

    /// <summary>
    /// Makes one folder per published id under root/library. Of the CreateSystems arguments, only
    /// the drafts folder and aids file are set, and the importer registry is empty.
    /// </summary>
    private TemplateOwnerTools Tools(params Template[] published)
    {
        var library = Path.Combine(_root, "library");
        foreach (var version in published)
            Directory.CreateDirectory(Path.Combine(library, version.Id));
        return new TemplateOwnerTools(new Library(library, published),
            new CreateSystems(null!, null!, null!, null!, null!, null!, null!, null!, null!, Path.Combine(_root, "drafts"), Path.Combine(_root, "aids.json")),
            TimeProvider.System, new TemplateImporterRegistry([]));
    }

    /// <summary>
    /// Writes a version 0 form as the draft for the id.
    /// </summary>
    private void Draft(string id, string name)
    {
        Directory.CreateDirectory(Path.Combine(_root, "drafts", id));
        File.WriteAllText(Path.Combine(_root, "drafts", id, TemplateOwnerTools.DraftForm),
            JsonSerializer.Serialize(new Template { Id = id, Name = name, Version = 0 }, CreateJson.Options));
    }

    [Fact]
    public async Task TheListingShowsADraftOverItsLatestVersionAndADraftAloneAsNotOffered()
    {
        Draft("letter", "Letter (new)");
        Draft("memo", "Memo");
        var tools = Tools(new Template { Id = "letter", Name = "Letter", Version = 1 });

        var listing = await tools.LibraryAsync(CancellationToken.None);

        var letter = listing.Templates.Single(template => template.Id == "letter");
        var memo = listing.Templates.Single(template => template.Id == "memo");
        // The letter shows its draft's name over the published one, stays offered at version 1,
        // and has one version. The memo draft alone is not offered and has no versions. CanPublish
        // is false because Tools has no publisher.
        Assert.Equal(("Letter (new)", true, (int?)1, true, 1), (letter.Name, letter.Offered, letter.Current, letter.Draft, letter.Versions.Count));
        Assert.Equal(("Memo", false, (int?)null, true, 0), (memo.Name, memo.Offered, memo.Current, memo.Draft, memo.Versions.Count));
        Assert.False(listing.CanPublish);
    }

    [Fact]
    public async Task DeletingADraftTakesItOffTheListingAndKeepsThePublishedTemplate()
    {
        Draft("letter", "Letter (new)");
        Draft("memo", "Memo");
        var tools = Tools(new Template { Id = "letter", Name = "Letter", Version = 1 });

        // Both drafts go. The letter is still listed from its published version, now under its
        // published name.
        tools.DeleteDraft("memo");
        tools.DeleteDraft("letter");

        var listing = await tools.LibraryAsync(CancellationToken.None);
        var letter = Assert.Single(listing.Templates);
        Assert.Equal(("letter", "Letter", false), (letter.Id, letter.Name, letter.Draft));
        Assert.False(Directory.Exists(Path.Combine(_root, "drafts", "memo")));
    }

    [Fact]
    public async Task ApprovingNeedsFourEyesAndTheIdentityNeedsALibrary()
    {
        // Default settings leave four-eyes off, and there is no library to set an identity on.
        var tools = Tools();

        var approve = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => tools.ApproveAsync("letter", "s1", CancellationToken.None));
        var identity = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => tools.SetUpIdentityAsync("Jo Citizen", CancellationToken.None));

        Assert.Equal(("fourEyesOff", "noLibrary"), (approve.Code, identity.Code));
    }

    /// <summary>Settings with four-eyes publishing pinned on by policy.</summary>
    private sealed class FourEyesOn : ICreateSettings
    {
        /// <summary>
        /// Only fourEyes has a value, "on", and only it is pinned. Every other key reads null.
        /// </summary>
        public string Get(string key) => key == "fourEyes" ? "on" : null!;
        public bool IsPinned(string key) => key == "fourEyes";
    }

    /// <summary>Owner tools over a folder library that a folder publisher writes to, as the listener's sources give them.</summary>
    private TemplateOwnerTools Owner(IAppActions app)
    {
        // The publisher and the catalogue share one library folder, so what is published is what
        // the catalogue reads.
        var library = Path.Combine(_root, "library");
        var systems = (CreateSources.FromFolder(_root) with { Publisher = new FolderLibraryPublisher(library) }).Systems;
        return new TemplateOwnerTools(TemplateCatalogue.Of(new TemplateLibraryFolder(library, Path.Combine(_root, "checked"), null)),
            systems, TimeProvider.System, CreateExtensions.BuiltIn().Importers, new FourEyesOn(), app);
    }

    [Fact]
    public async Task ApprovingAnotherOwnersRetirementRetiresItOnceAndNeverTheSubmittersOwn()
    {
        var library = new FolderLibraryPublisher(Path.Combine(_root, "library"));
        await TemplatePublishing.PublishAsync(library, new Template { Id = "letter", Name = "Letter", Version = 1, Kind = "letter" },
            OwnerToolsHttpTests.Letter(), CancellationToken.None);
        // Both signed-in owners hold the approver role. They differ only in who is signed in.
        var ann = Owner(new SignedInApp("ann@firm.example", "Create.Approver"));
        var ben = Owner(new SignedInApp("ben@firm.example", "Create.Approver"));

        // The submitter's own approval is refused with ownSubmission. Another approver's approval
        // retires the letter. A second approval is refused with alreadyDecided. The listing then
        // shows one approved submission and a letter no longer offered.
        var submitted = await ann.SubmitRetireAsync("letter", CancellationToken.None);
        var own = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => ann.ApproveAsync("letter", submitted.Id, CancellationToken.None));
        var approved = await ben.ApproveAsync("letter", submitted.Id, CancellationToken.None);
        var again = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => ben.ApproveAsync("letter", submitted.Id, CancellationToken.None));

        Assert.Equal(("ownSubmission", "retire", "alreadyDecided"), (own.Code, approved.Action, again.Code));
        var listing = await ben.LibraryAsync(CancellationToken.None);
        Assert.Equal("approved", Assert.Single(listing.Submissions!).State);
        Assert.False(Assert.Single(listing.Templates).Offered);
    }

    [Fact]
    public async Task APublishCancelledWhileWritingLeavesTheVersionFreeToPublishAgain()
    {
        var library = new FolderLibraryPublisher(Path.Combine(_root, "library"));
        var letter = new Template { Id = "letter", Name = "Letter", Version = 1, Kind = "letter" };

        // An already-cancelled token makes the first publish throw. The same version 1 then
        // publishes and its template.json exists.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            TemplatePublishing.PublishAsync(library, letter, OwnerToolsHttpTests.Letter(), new CancellationToken(canceled: true)));
        await TemplatePublishing.PublishAsync(library, letter, OwnerToolsHttpTests.Letter(), CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(_root, "library", "letter", "versions", "1", "template.json")));
    }

    [Fact]
    public void APartMarkedOnTheDraftPageWrapsTheParagraphsAndUnmarkingKeepsTheirWords()
    {
        var tools = Owner(new SignedInApp("ann@firm.example"));
        // Letter(3) gives three paragraphs: the greeting, then Paragraph 1 and Paragraph 2
        // inserted before the section properties. Source rereads the draft's Word file each call,
        // so each step sees the file the previous step saved.
        tools.Prepare("letter", Convert.ToBase64String(OwnerToolsHttpTests.Letter(3)), importerId: "contentControls");
        string Source() => DraftLayout.SourceOf(File.ReadAllBytes(Path.Combine(_root, "drafts", "letter", "template.docx")));

        var marked = tools.MarkPart("letter", Source(), 2, 1, " Schedule ", null, null);
        var region = Assert.Single(marked.Regions);
        // A part from 0 spanning 2 is refused with partAcrossContainers.
        var across = Assert.Throws<OwnerToolsRefusedException>(() => tools.MarkPart("letter", Source(), 0, 2, "Both", null, null));
        var unmarked = tools.UnmarkPart("letter", Source(), region.Key);
        // Unmarking the same region key a second time is refused with regionNotFound.
        var gone = Assert.Throws<OwnerToolsRefusedException>(() => tools.UnmarkPart("letter", Source(), region.Key));

        Assert.Equal(("partAcrossContainers", "regionNotFound"), (across.Code, gone.Code));
        Assert.Empty(unmarked.Regions);
        // InnerText joins the paragraphs with no separator, so every paragraph's words are still
        // there after unmarking. The `is var file` pattern always matches and only binds the
        // result.
        Assert.Equal("Dear ClientParagraph 1Paragraph 2", tools.WordTemplate("letter") is var file
            ? WordText(Convert.FromBase64String(file.DocxBase64)) : null);
    }

    private static string WordText(byte[] docx)
    {
        // Opens the bytes read-only from memory and returns the body's text.
        using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream(docx), false);
        return document.MainDocumentPart!.Document!.Body!.InnerText;
    }
}

/// <summary>The desktop app as the owner tools see it: who is signed in, with which roles, and what it was asked to open in Word.</summary>
internal sealed class SignedInApp(string? name, params string[] roles) : IAppActions
{
    /// <summary>
    /// Records each path passed to OpenInWord, in order.
    /// </summary>
    public List<string> Opened { get; } = [];
    public string? SignedInAs => name;
    public string? SignedInId => name;
    /// <summary>
    /// Roles are null when no one is signed in, otherwise the roles given.
    /// </summary>
    public IReadOnlyList<string>? Roles => name is null ? null : roles;
    public string Channel => "stable";
    public string LogFolder => Path.GetTempPath();
    public bool SigningIn => false;
    public bool StartWithWindows { get; set; }
    public Task<string?> WhoIsSignedInAsync(CancellationToken cancellationToken) => Task.FromResult(name);
    /// <summary>
    /// Signing in, syncing and exporting logs throw, so a test that reaches them fails. The other
    /// actions do nothing.
    /// </summary>
    public Task<SyncReport> SignInAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<SyncReport> SyncAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public void OpenFolder(string which) { }
    public void OpenTemplateLibrary() { }
    public Task<string> ExportLogsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public void RestartToUpdate() { }
    public void OpenInWord(string path) => Opened.Add(path);
}
