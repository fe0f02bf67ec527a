/*
 * Tests several Create services on data built in memory. They cover a redline of two strings,
 * writing bold back into a document's run properties, the redaction a support zip applies to logs,
 * the plugin registry's handling of manifests, and the parser for field instructions. Each test
 * builds its own input; only the support-zip test touches disk, in a temporary folder.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Tests;

public partial class CreateOwnTests
{
    [Fact]
    public void RedlineGivesSameDeletedAndInsertedStretchesThatRebuildBothTexts()
    {
        // One inserted stretch counts as one change, and the unchanged text on both sides comes
        // back as 'same' segments.
        var inserted = ClauseRedline.Compare("abc", "abXc");
        Assert.Equal(1, inserted.Changes);
        Assert.Equal(new[] { ("same", "ab"), ("inserted", "X"), ("same", "c") },
            inserted.Segments.Select(segment => (segment.Kind, segment.Text)));

        var standard = "The seller shall deliver the goods within 30 days.";
        var other = "The supplier shall deliver all goods within 14 days.";
        var compared = ClauseRedline.Compare(standard, other);
        Assert.True(compared.Changes > 0);
        // Dropping the inserted segments must give the first text back, and dropping the deleted
        // ones the second. The next assert requires neighbouring segments of one kind to be
        // merged.
        Assert.Equal(standard, string.Concat(compared.Segments.Where(segment => segment.Kind != "inserted").Select(segment => segment.Text)));
        Assert.Equal(other, string.Concat(compared.Segments.Where(segment => segment.Kind != "deleted").Select(segment => segment.Text)));
        Assert.DoesNotContain(compared.Segments.Zip(compared.Segments.Skip(1)), pair => pair.First.Kind == pair.Second.Kind);
    }

    [Fact]
    public void WordingMadeBoldKeepsTheRunPropertiesInTheOrderWordReads()
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(
                    new W.RunProperties(new W.FontSize { Val = "28" }),
                    new W.Text("The goods")))));
        }
        var wording = ClauseWordingMap.Read(stream.ToArray());
        var paragraph = Assert.Single(wording.Paragraphs);

        // The wording map is a record, and the changed copy is written over the original bytes.
        var written = ClauseWordingMap.Write(stream.ToArray(), wording with
        {
            Paragraphs = [paragraph with { Inlines = [Assert.Single(paragraph.Inlines) with { Bold = true }] }],
        });

        using var read = WordprocessingDocument.Open(new MemoryStream(written), false);
        var properties = read.MainDocumentPart!.Document!.Body!.Descendants<W.RunProperties>().Single();
        // The schema orders run properties with b before sz, so bold must be inserted ahead of the
        // size rather than appended after it.
        Assert.Equal(["b", "sz"], properties.ChildElements.Select(element => element.LocalName));
    }

    [Fact]
    public void ASupportZipHashesEveryPartOfTheAddressesItsLogsHold()
    {
        var folder = Directory.CreateTempSubdirectory("support-zip-").FullName;
        var log = Path.Combine(folder, "create.log");
        // Three lines hold addresses: one in a query string, one percent-encoded in full, and one
        // with an encoded space in its path. Each names a site ending in 'Matters'.
        File.WriteAllLines(log,
        [
            "GET https://graph.example.com/v1.0/sites?access_token=abc123&site=SmithMatters",
            "Opened https%3A%2F%2Ffirm.sharepoint.com%2Fsites%2FJonesMatters",
            "Opened https://firm.sharepoint.com/sites/Brown%20Matters/lease.docx",
        ]);
        var zip = Path.Combine(folder, "support.zip");

        // The redactor gets no extra terms, so any removal here comes from the address handling
        // alone.
        SupportZip.Write(zip, [new SupportZipFile("create.log", "the log", log)], new Telemetry.SupportRedactor([]), "1.0", DateTimeOffset.Now);

        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        var written = new StreamReader(archive.GetEntry("create.log")!.Open()).ReadToEnd();
        // Lines are kept one for one; only their contents change.
        Assert.Equal(3, written.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.DoesNotContain("Matters", written);
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// This plugin's Register just runs the delegate it was given, so each test decides what is
    /// registered.
    /// </summary>
    private sealed class Plugin(PluginManifest manifest, Action<IExtensionRegistrar> register) : ICreatePlugin
    {
        public PluginManifest Manifest { get; } = manifest;

        public void Register(IExtensionRegistrar registrar) => register(registrar);
    }

    [Fact]
    public void PluginRegistryGivesExtensionsByKindAndDropsAPluginRegisteringOutsideItsManifest()
    {
        var plugins = new PluginRegistry();
        plugins.Load(new Plugin(new PluginManifest { Id = "one", Name = "One", Provides = new HashSet<string> { "dms-target", "clause-bank" } }, registrar =>
        {
            registrar.Add("dms-target", "first");
            registrar.Add("clause-bank", "bank");
            // This is registered under a provided kind but is not a string, so All<string> leaves
            // it out.
            registrar.Add("dms-target", new Uri("https://example.invalid/"));
        }));
        plugins.Load(new Plugin(new PluginManifest { Id = "two", Name = "Two", Provides = new HashSet<string> { "dms-target" } }, registrar =>
        {
            registrar.Add("dms-target", "second");
            // A kind outside this manifest drops the whole plugin, its 'second' included.
            registrar.Add("matter-connector", "sneaked");
        }));
        // Register throws here. Load keeps the exception from reaching the test and marks the
        // plugin not loaded.
        plugins.Load(new Plugin(new PluginManifest { Id = "three", Name = "Three" }, _ => throw new InvalidOperationException("broken")));

        Assert.Equal(new[] { "first" }, plugins.All<string>("dms-target"));
        Assert.Equal(new[] { "bank" }, plugins.All<string>("clause-bank"));
        Assert.Empty(plugins.All<string>("matter-connector"));
        // Installed keeps every plugin in load order, including the failed ones.
        Assert.Equal(new[] { true, false, false }, plugins.Installed.Select(plugin => plugin.Loaded));
    }

    [Fact]
    public void FieldInstructionReadsKeywordArgumentsAndSwitches()
    {
        // The C# escapes give the field text ASK ClientName "What is the client's \"trading\"
        // name?" \d "Acme" \o, with leading, doubled and trailing spaces.
        var ask = FieldInstruction.Parse(" ASK  ClientName \"What is the client's \\\"trading\\\" name?\" \\d \"Acme\" \\o ");
        Assert.Equal("ASK", ask.Kind);
        Assert.Equal("ClientName", ask.Argument(0));
        // Inside a quoted argument, a backslash before a quote gives the quote.
        Assert.Equal("What is the client's \"trading\" name?", ask.Argument(1));
        Assert.Null(ask.Argument(2));
        Assert.Equal("Acme", ask.Switch('d'));
        // A switch present without a value reads as empty, and an absent one reads as null.
        Assert.Equal(string.Empty, ask.Switch('o'));
        Assert.Null(ask.Switch('@'));

        var date = FieldInstruction.Parse("date \\@ \"d MMMM yyyy\" \\* MERGEFORMAT");
        // Kind is upper-cased, while RawKind keeps what was written.
        Assert.Equal(("date", "DATE"), (date.RawKind, date.Kind));
        Assert.Equal("d MMMM yyyy", date.Switch('@'));
        Assert.Equal("MERGEFORMAT", date.Switch('*'));
        Assert.Null(date.Argument(0));
    }

    private static void Write(string path, string text)
    {
        // Creates the parent folder first, as File.WriteAllText does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, Encoding.UTF8);
    }
}
