namespace Lornetec.HttpListener.Create.Services;

/// A prefilled answer to one form field.
public sealed class PrefilledAnswer
{
    public required string FieldId { get; init; }
    public required string Value { get; init; }
    public required string Source { get; init; }
    /// <summary>
    /// Empty when no fetch time is given.
    /// </summary>
    public string FetchedAt { get; init; } = string.Empty;
}

/// A recipient prefilled into the form.
public sealed class PrefilledRecipient
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Organisation { get; init; } = string.Empty;
    public string AddressLine { get; init; } = string.Empty;
    /// <summary>
    /// Without values, a recipient is a "to" recipient from "outlook".
    /// </summary>
    public string Role { get; init; } = "to";
    public string SourceId { get; init; } = "outlook";
}

/// The answers and recipients prefilled into a form.
public sealed class PrefillResult
{
    public required IReadOnlyList<PrefilledAnswer> Answers { get; init; }
    public required IReadOnlyList<PrefilledRecipient> Recipients { get; init; }
    public string? AuthorId { get; init; }
    /// <summary>
    /// Empty, not null, when no authors are given.
    /// </summary>
    public IReadOnlyList<AuthorChoice> Authors { get; init; } = Array.Empty<AuthorChoice>();
}
