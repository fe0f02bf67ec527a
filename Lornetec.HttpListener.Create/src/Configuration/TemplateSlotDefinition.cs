using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// How one slot in a template shows a field's answer: its case, what it prints and how a list joins.
/// </summary>
public sealed class TemplateSlotDefinition
{
    /// <summary>
    /// The word opens a sentence.
    /// </summary>
    public const string SentenceCase = "sentence";

    /// <summary>
    /// Every word in capitals.
    /// </summary>
    public const string UpperCase = "upper";

    /// <summary>
    /// A clause's item number, as a run of its own.
    /// </summary>
    public const string ItemNumber = "itemNumber";

    /// <summary>
    /// The same number in words.
    /// </summary>
    public const string Words = "words";

    /// <summary>
    /// A recorded answer's field id, or a calculated value's.
    /// </summary>
    public required string Field { get; init; }
    /// <summary>
    /// One of the case words above; absent leaves the answer's case as it is.
    /// </summary>
    public string? Case { get; init; }

    /// <summary>
    /// Whether the word opens its sentence.
    /// </summary>
    [JsonIgnore]
    public bool StartsSentence => Case == SentenceCase;

    /// <summary>
    /// Whether the word is in capitals.
    /// </summary>
    [JsonIgnore]
    public bool InCapitals => Case == UpperCase;

    /// <summary>
    /// A clause's own item number, or the value in words. Absent is the recorded value itself.
    /// </summary>
    public string? Prints { get; init; }

    /// <summary>
    /// Whether the slot prints a clause's item number.
    /// </summary>
    [JsonIgnore]
    public bool PrintsItemNumber => Prints == ItemNumber;

    /// <summary>
    /// Whether the number stands alone in words.
    /// </summary>
    [JsonIgnore]
    public bool PrintsWords => Prints == Words;

    /// <summary>
    /// Whether the slot's text differs from the answer as recorded — by case or by printing it in words.
    /// </summary>
    [JsonIgnore]
    public bool Reworded => StartsSentence || InCapitals || PrintsWords;

    /// <summary>
    /// How a list of the answer joins its members in this slot. Absent when the writers'
    /// own join is the one wanted.
    /// </summary>
    public string? Separator { get; init; }

    /// <summary>
    /// How the last item joins to the rest, where that differs. Absent where the two are the same.
    /// </summary>
    public string? LastSeparator { get; init; }

    /// <summary>
    /// Whether the template says the joining's own way at all — in either of its two pieces.
    /// </summary>
    [JsonIgnore]
    public bool JoinsOwnWay => Separator != null || LastSeparator != null;
}
