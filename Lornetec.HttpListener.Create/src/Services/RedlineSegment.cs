namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One run of a redline: text that is the same on both sides, deleted, or inserted.
/// </summary>
public sealed record RedlineSegment(string Kind, string Text)
{
    /// <summary>
    /// These are the Kind values a segment carries, compared as plain strings.
    /// </summary>
    public const string Same = "same";
    public const string Deleted = "deleted";
    public const string Inserted = "inserted";
}
