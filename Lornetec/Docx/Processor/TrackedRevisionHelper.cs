using Lornetec.Docx.Format;

namespace Lornetec.Docx.Processor;

public static class TrackedRevisionHelper
{
    /// <summary>Whether any part of the document (body, headers, footers, notes, comments, styles, numbering) carries a tracked change.</summary>
    public static bool HasTrackedRevisions(DocxDocument document) =>
        TrackedRevisionParts.Roots(document).Any(root => root.Descendants().Any(TrackedRevisionParts.IsMark));
}
