using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Writes the blocks a clause comes apart into back out as a document, since that is what a <c>
/// .docx</c> clause bank entry is.
/// </summary>
internal static class ClauseBankFiles
{
    public static byte[] Of(IEnumerable<OpenXmlElement> blocks, Styles? styles = null, Numbering? numbering = null)
    {
        using var stream = new MemoryStream();
        // The document must be disposed before ToArray, because disposing writes the package into
        // the stream.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            var body = new Body();
            // Each block is cloned so that blocks still attached to another tree can be appended
            // here.
            foreach (var block in blocks) body.Append(block.CloneNode(true));
            // The section properties are added after all blocks, so they stay the body's last
            // child.
            body.Append(new SectionProperties());
            main.Document = new Document(body);

            // The styles and numbering the blocks were shaped with travel with them, since a clause
            // the reader does not already have elsewhere should not resolve to a blank style.
            var stylesPart = main.AddNewPart<StyleDefinitionsPart>();
            stylesPart.Styles = styles is null ? new Styles() : (Styles)styles.CloneNode(true);
            if (numbering is not null)
            {
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = (Numbering)numbering.CloneNode(true);
            }
        }
        return stream.ToArray();
    }
}
