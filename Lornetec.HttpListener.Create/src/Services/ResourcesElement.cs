using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One of Word's own building blocks in a document (a cover page, a page number, a watermark,
/// a table of contents): what it holds is Word's, not the template's.
/// </summary>
internal static class ResourcesElement
{
    /// <summary>Whether the control is a building block Word put there, by its gallery properties.</summary>
    public static bool Named(SdtElement sdt) =>
        sdt.SdtProperties?.GetFirstChild<SdtContentDocPartObject>() is not null
        || sdt.SdtProperties?.GetFirstChild<SdtContentDocPartList>() is not null;
}
