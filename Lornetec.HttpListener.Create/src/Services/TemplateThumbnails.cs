using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Create.Configuration;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Everything about a template's two thumbnails that is not making one.</summary>
public static class TemplateThumbnails
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateThumbnails));

    /// <summary>
    /// How long rendering may take before it is given up and the template goes without a picture.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    public const string LargeFile = "thumbnail.png";
    public const string SmallFile = "thumbnail-small.png";

    public const int LargeWidth = 1600;
    public const int SmallWidth = 160;

    /// <summary>Where a template version keeps its large or small thumbnail.</summary>
    public static string PathOf(Template version, bool small)
        => Path.Combine(version.Directory, small ? SmallFile : LargeFile);

    /// <summary>
    /// The answers a thumbnail is drawn with: a typical draft's, or none when a fixture is given,
    /// then the prefill, then the fixture's own answers over both.
    /// </summary>
    public static Dictionary<string, string> Answers(
        Template version, Configuration.ITemplateLibrary library,
        TemplateGateFixture? first, Func<Template, string?, IReadOnlyDictionary<string, string>> prefill)
    {
        // The template as filed for no matter, which is what the prefill is given.
        var asFiled = ClauseForm.Effective(version, library, null);

        // A field with no default shows its label in brackets, so a field labelled Name reads
        // "[Name]" and still takes up space in the picture.
        var answers = first is null
            ? TemplateGateEdges.Typical(version, library, (field, _) => field.Default ?? $"[{field.Label}]")
            : new Dictionary<string, string>(StringComparer.Ordinal);

        // The prefill overwrites the typical answers for any field it names.
        foreach (var (id, value) in prefill(asFiled, first?.Matter))
        {
            answers[id] = value;
        }

        // the fixture's own answers win over the prefill
        foreach (var (id, value) in first?.Answers ?? new Dictionary<string, string>())
        {
            answers[id] = value;
        }

        return answers;
    }

    /// <summary>
    /// Removes the guidance marks from a template, so the thumbnail shows a form's words rather than
    /// the instructions which explain them.
    /// </summary>
    public static byte[] WithoutGuidance(byte[] docx)
    {
        using var document = new MemoryStream();
        // An expandable copy, so editing can grow the package and the caller's array is left
        // unchanged.
        document.Write(docx);

        // The document has to be closed before ToArray so that its edits are written into the
        // stream.
        using (var word = WordprocessingDocument.Open(document, true))
        {
            // The caller's own array comes back here, not a copy.
            if (GuidanceMarks.Remove(word) == 0)
            {
                // Nothing removed: the file as it was
                return docx;
            }
        }

        return document.ToArray();
    }

    /// <summary>
    /// Draws a template's two thumbnails, giving the picture no longer than <i>budget</i>.
    /// </summary>
    public static async Task<TemplateThumbnail?> MakeAsync(
        ITemplateThumbnailRenderer renderer, string templateId,
        Func<CancellationToken, Task<byte[]>> document, TimeSpan budget, CancellationToken cancellationToken)
    {
        return (await DrawAsync(renderer, templateId, document, budget, cancellationToken).ConfigureAwait(false)).image;
    }

    /// <summary>
    /// Draws the thumbnails, and reports whether the ceiling is what stopped the drawing.
    /// </summary>
    public static async Task<(TemplateThumbnail? image, bool ceiling)> DrawAsync(
        ITemplateThumbnailRenderer renderer, string templateId,
        Func<CancellationToken, Task<byte[]>> document, TimeSpan budget, CancellationToken cancellationToken)
    {
        // Linked, so either the caller or the budget cancels both the download and the drawing.
        using var within = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        within.CancelAfter(budget);

        try
        {
            // Downloading is drawn inside the same ceiling rather than above it.
            var task = Task.Run(async () =>
            {
                // The download uses the budget's token, so a slow download uses up the same time
                // as the drawing.
                var bytes = await document(within.Token).ConfigureAwait(false);
                return await renderer.RenderAsync(bytes, within.Token).ConfigureAwait(false);
            });

            // The wait ends at the budget even when a renderer ignores the token. Such a render
            // keeps running in the background and its result is dropped.
            return (await task.WaitAsync(budget, cancellationToken).ConfigureAwait(false), false);
        }
        catch (Exception error) when (error is TimeoutException
            || (error is OperationCanceledException && within.IsCancellationRequested
                && !cancellationToken.IsCancellationRequested))
        {
            // The ceiling rather than the visitor leaving: the wait times out, or the drawing
            // is cancelled by it
            Log.Warn($"no thumbnails for {templateId}: drawing would not have finished in {budget.TotalSeconds:0}s, "
                + "so this one is drafted without them");
            // True tells the caller that the budget, and not the template, is why there is no
            // picture.
            return (null, true);
        }
    }
}
