/*
 * Builds a temporary folder holding templates, a companion file, a stray text file, a subfolder
 * and a zip. It loads the folder into a MigrationWorkspace and follows its entries through lookup
 * and removal. It then checks them kept as remembered entries without bytes, and added again. The
 * finally block deletes the folder even when an assert fails.
 */
using System.IO.Compression;
using System.Text;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Tests;

public partial class CreateOwnTests
{
    /// <summary>
    /// These bytes are written as every Word file here; the test relies only on the workspace
    /// taking them as templates.
    /// </summary>
    private static readonly byte[] WordHead = Encoding.ASCII.GetBytes("PK\u0003\u0004 a Word file");

    [Fact]
    public void MigrationWorkspaceReadsAFolderOfTemplatesWithWhatLiesBesideThem()
    {
        var root = Directory.CreateTempSubdirectory("migration").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(root, "Lease.docx"), WordHead);
            File.WriteAllBytes(Path.Combine(root, "Lease.cmp"), [1, 2, 3]);
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not a template");
            Directory.CreateDirectory(Path.Combine(root, "Wills"));
            File.WriteAllBytes(Path.Combine(root, "Wills", "Will.dotx"), [.. WordHead, 9]);
            using (var zip = ZipFile.Open(Path.Combine(root, "Pack.zip"), ZipArchiveMode.Create))
            using (var inner = zip.CreateEntry("Inner/Deed.docx").Open())
                inner.Write([.. WordHead, 7]);

            var workspace = new MigrationWorkspace();
            // With an empty importer registry, the .docx, .dotx, .cmp and zip files are still
            // read, so those kinds need no importer.
            var importers = new TemplateImporterRegistry([]);
            var added = workspace.AddFolder(root, importers);

            // The note on what was left out comes before the sources added.
            Assert.Equal("1 other file was left out: Create reads Word, Rich Text, PDF, HotDocs and docassemble files", added[0]);
            // Sources come back as paths relative to the root with forward slashes, and a zip's
            // entries are prefixed by the zip's own path. Their order is not relied on, hence the
            // ordinal sort.
            Assert.Equal(
                new[] { "Lease.cmp", "Lease.docx", "Pack.zip", "Pack.zip/Inner/Deed.docx", "Wills/Will.dotx" },
                added.Skip(1).Order(StringComparer.Ordinal));
            // Lookup ignores case and a leading backslash.
            var lease = workspace.Find(@"\lease.DOCX")!;
            Assert.True(MigrationWorkspace.IsTemplate(lease));
            // A .cmp file sharing the template's base name is recorded as a component of it.
            Assert.Equal("Lease.docx", workspace.Find("Lease.cmp")!.ComponentOf);
            // SiblingsOf gives a case-insensitive lookup by file name over the template's own
            // folder. A file in another folder gives null.
            Assert.Equal(new byte[] { 1, 2, 3 }, workspace.SiblingsOf(lease)("LEASE.cmp"));
            Assert.Null(workspace.SiblingsOf(lease)("Will.dotx"));
            var deed = workspace.Find("Pack.zip/Inner/Deed.docx")!;
            // An entry inside a zip keeps the zip-prefixed folder, but its path is the path within
            // the archive.
            Assert.Equal(("Pack.zip/Inner", "Inner/Deed.docx"), (deed.Folder, deed.Path));
            Assert.Equal("opened", workspace.Find("Pack.zip")!.Kind);

            // Taking the zip out takes what was opened out of it; the kept list brings files back
            // as remembered, with no bytes, until they are added again.
            workspace.Remove("Pack.zip");
            Assert.Null(workspace.Find("Pack.zip/Inner/Deed.docx"));
            var kept = workspace.List();
            workspace.Clear();
            workspace.Remember(kept);
            var remembered = workspace.Find("Wills/Will.dotx")!;
            // Three entries come back: Lease.cmp, Lease.docx and Wills/Will.dotx. notes.txt was
            // never added, and Deed.docx went out with the zip.
            Assert.Equal(("remembered", 3), (remembered.Kind, workspace.Entries.Count));
            Assert.False(MigrationWorkspace.IsTemplate(remembered));
            Assert.Throws<FileNotFoundException>(() => MigrationWorkspace.Bytes(remembered));
            // Adding the file again under the same folder replaces the remembered entry rather
            // than adding a fourth.
            workspace.AddFiles([("Will.dotx", [.. WordHead, 9], "Wills")], importers);
            Assert.Equal(3, workspace.Entries.Count);
            Assert.Equal("template", workspace.Find("Wills/Will.dotx")!.Kind);

            Assert.Throws<DirectoryNotFoundException>(() => workspace.AddFolder(Path.Combine(root, "missing"), importers));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
