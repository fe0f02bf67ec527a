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
    private readonly string _root = Directory.CreateTempSubdirectory("owner-tools-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The published versions this computer holds, one folder per template id under Root.</summary>
    private sealed class Library(string root, params Template[] versions) : ITemplateLibrary
    {
        public string Root => root;
        public IReadOnlyList<string> Ids => versions.Select(version => version.Id).Distinct().ToList();
        public Template? Find(string id) => versions.Where(version => version.Id == id).MaxBy(version => version.Version);
        public Template? Find(string id, int version) => versions.FirstOrDefault(found => found.Id == id && found.Version == version);
        public IReadOnlyList<int> Versions(string id) => versions.Where(version => version.Id == id).Select(version => version.Version).Order().ToList();
        public void Refresh() { }
    }

    private TemplateOwnerTools Tools(params Template[] published)
    {
        var library = Path.Combine(_root, "library");
        foreach (var version in published)
            Directory.CreateDirectory(Path.Combine(library, version.Id));
        return new TemplateOwnerTools(new Library(library, published),
            new CreateSystems(null!, null!, null!, null!, null!, null!, null!, null!, null!, Path.Combine(_root, "drafts"), Path.Combine(_root, "aids.json")),
            TimeProvider.System, new TemplateImporterRegistry([]));
    }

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
        var tools = Tools();

        var approve = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => tools.ApproveAsync("letter", "s1", CancellationToken.None));
        var identity = await Assert.ThrowsAsync<OwnerToolsRefusedException>(() => tools.SetUpIdentityAsync("Jo Citizen", CancellationToken.None));

        Assert.Equal(("fourEyesOff", "noLibrary"), (approve.Code, identity.Code));
    }
}
