using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One thing a clause asks of the person: a person, a date, an amount — or nothing at all.
/// </summary>
public sealed class TemplateField
{
    /// <summary>
    /// The <see cref="TemplateField.Type"/> of a field the draft page records for itself.
    /// </summary>
    public const string RecordedType = "recorded";

    /// <summary>
    /// The id the template places wherever the answer is to appear.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// What kind of thing the answer is.
    /// </summary>
    public string Type { get; init; } = "text";

    /// <summary>
    /// The condition for asking at all; null where the field is always asked.
    /// </summary>
    public TemplateCondition? When { get; init; }

    /// <summary>
    /// The named thing an enum draws from ("directors").
    /// </summary>
    public string? Item { get; init; }

    public int? Min { get; init; }
    public int? Max { get; init; }

    public string? People { get; init; }

    /// <summary>
    /// Required alone does not stop the document; BlocksFinish also needs MustAnswer to be true.
    /// </summary>
    public bool Required { get; init; }

    /// <summary>
    /// Whether the slot must also be answered.
    /// </summary>
    public bool? MustAnswer { get; init; }

    /// <summary>
    /// Required and marked as must-answer: an unanswered one stops the document.
    /// </summary>
    [JsonIgnore]
    public bool BlocksFinish => Required && MustAnswer == true;

    public bool Advanced { get; init; }
    public string? Hint { get; init; }
    public string? Default { get; init; }

    /// <summary>
    /// Where the value goes in the document.
    /// </summary>
    public TemplateBinding? Binding { get; init; }

    /// <summary>
    /// The clause's arithmetic over its own other answers, where there is any.
    /// </summary>
    public TemplateCompute? Compute { get; init; }

    /// <summary>
    /// Another id answering this one too.
    /// </summary>
    public string? LinkTo { get; init; }

    /// <summary>
    /// Earlier ids as published under <c>formerly</c>: read into <see cref="PreviousIds"/>, never written.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("formerly")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    private IReadOnlyList<string>? PublishedAsFormerly
    {
        // The getter always returns null, so with WhenWritingNull this property is never written
        // back out.
        get => null;
        init
        {
            // A missing or empty list leaves PreviousIds at its empty default rather than
            // replacing it.
            if (value is { Count: > 0 })
            {
                PreviousIds = value;
            }
        }
    }

    /// <summary>
    /// A field the seed leaves ungrouped falls into the "matter" group.
    /// </summary>
    public string Group { get; init; } = "matter";

    /// <summary>What the template offers for an enum; empty otherwise.</summary>
    public IReadOnlyList<TemplateEnumOption> Options { get; init; } = [];

    /// <summary>
    /// Ids of other fields an enum's options read off. Empty where no option names another field.
    /// </summary>
    public IReadOnlyList<string> DependsOn { get; init; } = [];

    /// <summary>
    /// Every id this question was ever asked under.
    /// </summary>
    public IReadOnlyList<string> PreviousIds { get; init; } = [];

    /// <summary>
    /// Sub-questions asked beneath this one.
    /// </summary>
    public IReadOnlyList<TemplateField> Fields { get; init; } = [];

    /// <summary>
    /// Derived from Type, so it is ignored when writing JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsRecorded => Type == RecordedType;
}
