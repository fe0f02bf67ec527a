/*
 * Declares two nested records: a public one pairing base64 page strings with a separate total, and
 * a private edit record.
 */
namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    // --- clause bank -------------------------------------------------------------------------

    public sealed record DraftPages(IReadOnlyList<string> PagesBase64, int Total);

    /// <summary>
    /// Pairs the original bytes with their replacement text and any new question strings.
    /// </summary>
    private sealed record PageEdit(byte[] Before, string After, IReadOnlyList<string> NewQuestions);
}
