/*
 * Checks how DmsTargetRegistry picks a target for a filing among three fakes, each of which
 * reports through its label which one filed. Two share the system the registry's delegate names,
 * one with a connection and one without. The third is another system that files without a matter.
 */
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Tests;

public class DmsTargetTests
{
    /// <summary>A system that says which of its instances filed.</summary>
    private sealed class Target(string id, string? connection, bool withoutMatter) : IDmsTarget
    {
        public string Id => id;
        /// <summary>
        /// A null connection leaves the label ending in '/', and the asserts match on this.
        /// </summary>
        public string Label => id + "/" + connection;
        public string? Connection => connection;
        public bool FilesWithoutMatter => withoutMatter;
        public bool Owns(string locator) => false;
        public Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken) => Task.FromResult(Array.Empty<byte>());
        public Task<FiledDocument> FileAsync(MatterRecord matter, DmsLocation folder, string fileName, byte[] docx,
            CancellationToken cancellationToken) => Task.FromResult(new FiledDocument { Label = Label, Version = 1, Locator = fileName });
    }

    [Fact]
    public async Task RegistryFilesThroughTheMattersConnectionAndWithoutAMatterToASystemThatCan()
    {
        var registry = new DmsTargetRegistry(() => "imanage",
            [new Target("imanage", null, false), new Target("imanage", "paris", false), new Target("microsoft365", null, true)]);
        var filing = new DmsFiling { FileName = "a.docx", Docx = [] };
        var matter = new MatterRecord { Id = "m", Number = "1", Description = "Sale", ClientName = "Acme" };

        // The matter's connection picks the same-named instance of the named system.
        Assert.Equal("imanage/paris", (await registry.FileAsync(filing with { Matter = new MatterRecord { Id = "m", Number = "1", Description = "Sale", ClientName = "Acme", Connection = "paris" } }, default)).Label);
        // A matter with no connection gets the instance that has none.
        Assert.Equal("imanage/", (await registry.FileAsync(filing with { Matter = matter }, default)).Label);
        // A filing with no matter goes to the target that files without one, even though it is not
        // the named system.
        Assert.Equal("microsoft365/", (await registry.FileAsync(filing, default)).Label);
    }
}
