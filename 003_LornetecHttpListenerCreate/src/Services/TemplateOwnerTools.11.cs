namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    // --- clause bank -------------------------------------------------------------------------

    private sealed partial record Bank
    {
        public IReadOnlyList<string> Notes { get; init; }
    }

    /// <summary>
    /// Nothing ties Total to the count of PagesBase64.
    /// </summary>
    public sealed record DraftPages(IReadOnlyList<string> PagesBase64, int Total);

    private sealed record PageQuestion(string FieldId, string Name, bool New);

    /// <summary>
    /// Record equality compares Before by reference, so equal bytes in separate arrays differ.
    /// </summary>
    private sealed record PageEdit(byte[] Before, string After, IReadOnlyList<string> NewQuestions);
}
