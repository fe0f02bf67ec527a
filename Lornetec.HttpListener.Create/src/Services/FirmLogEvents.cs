namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The event names a firm usage log line carries: what generated, refilled, placed or swapped a
/// clause, published, retired, submitted, approved or rejected.
/// </summary>
public static class FirmLogEvents
{
    /// <summary>
    /// These strings are stored in the shared log's lines, so renaming one separates old and new
    /// lines of the same event.
    /// </summary>
    public const string Generated = "generated";
    public const string Refilled = "refilled";

    public const string ClausePlaced = "clausePlaced";
    public const string ClauseSwapped = "clauseSwapped";

    public const string Published = "published";
    public const string Retired = "retired";

    /// <summary>Submit for review and its two ways of answering it.</summary>
    public const string Submitted = "submitted";
    public const string Approved = "approved";
    public const string Rejected = "rejected";

    /// kind = "clause" or "template"; anything else counts as a template.
    public const string TemplateKind = "template";
    /// <summary>
    /// KindOf compares exactly, so "Clause" in any other case counts as a template.
    /// </summary>
    public const string ClauseKind = "clause";

    /// <summary>The log's kind name: a clause stays a clause, anything else is a template.</summary>
    public static string KindOf(string kind) =>
        kind == ClauseKind ? ClauseKind : TemplateKind;

    /// <summary>
    /// Lists every event constant above.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Generated, Refilled, ClausePlaced, ClauseSwapped,
        Published, Retired,
        Submitted, Approved, Rejected,
    ];
}
