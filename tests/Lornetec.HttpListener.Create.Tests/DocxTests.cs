/*
 * Builds small Word documents in memory with the OpenXml SDK and checks two services: accepting
 * tracked changes and handling a legacy .doc. The Docx helper is also used by the draft layout
 * tests.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Tests;

public class DocxTests
{
    /// <summary>
    /// The inner using disposes the package before ToArray, so its parts are written into the
    /// stream first.
    /// </summary>
    internal static byte[] Docx(params OpenXmlElement[] body)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            document.AddMainDocumentPart().Document = new Document(new Body(body));
        return stream.ToArray();
    }

    private static List<string> Paragraphs(byte[] docx)
    {
        using var document = WordprocessingDocument.Open(new MemoryStream(docx), false);
        // Reads body-level paragraphs only, each as its concatenated text.
        return document.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(paragraph => paragraph.InnerText).ToList();
    }

    [Fact]
    public void AcceptingTrackedChangesKeepsInsertionsDropsDeletionsAndJoinsADeletedParagraphMark()
    {
        var docx = Docx(
            new Paragraph(
                new Run(new RunProperties(new Bold(), new RunPropertiesChange { Author = "A" }), new Text("Keep ") { Space = SpaceProcessingModeValues.Preserve }),
                new InsertedRun(new Run(new Text("added"))) { Id = "1", Author = "A" },
                new DeletedRun(new Run(new DeletedText("gone"))) { Id = "2", Author = "A" }),
            new Paragraph(
                new ParagraphProperties(new ParagraphMarkRunProperties(new Deleted { Id = "3", Author = "A" })),
                new Run(new Text("joined "))),
            new Paragraph(new Run(new Text("on"))));

        var accepted = TrackedChanges.Accepted(docx, out var had);

        Assert.True(had);
        Assert.Equal(["Keep added", "joined on"], Paragraphs(accepted));
        // No mark is left behind, not even the formatting change or the deleted paragraph mark.
        TrackedChanges.Accepted(accepted, out var again);
        Assert.False(again);

        var plain = Docx(new Paragraph(new Run(new Text("plain"))));
        // With nothing to accept, the same array comes back, not a copy.
        Assert.Same(plain, TrackedChanges.Accepted(plain, out var plainHad));
        Assert.False(plainHad);
    }

    [Fact]
    public void LegacyWordFilesOnADocSaysItCouldNotBeRead()
    {
        // The header bytes followed by zeros, 512 bytes in all.
        byte[] doc = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. new byte[504]];

        // Converts accepts the file by its name and header, while converting the zero-filled rest
        // fails.
        Assert.True(LegacyWordFiles.Converts("Letter.doc", doc));
        var error = Assert.Throws<InvalidDataException>(() => LegacyWordFiles.ToWord("Letter.doc", doc));
        // Only the opening of the message is fixed; what follows the parenthesis is not checked.
        Assert.StartsWith("it could not be read (", error.Message);
    }
}
