using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What happened, for a file that is shared by everyone at the firm: one JSON line of the usage
/// log, and the reading of one.
/// </summary>
/// <remarks>
/// <see cref="Format"/> is the shape of the line; an entry written without it reads back as version 1.
/// </remarks>
public sealed record FirmLogRecord
{
    /// <summary>The shape of the line, written as "v".</summary>
    [JsonPropertyName("v")]
    public int Format { get; init; } = 1;

    /// <summary>Which change this is.</summary>
    public required string Id { get; init; }

    /// <summary>When, in UTC.</summary>
    public required DateTime At { get; init; }

    /// <summary>What happened — a <see cref="FirmLogEvents"/> name.</summary>
    public required string Event { get; init; }

    /// <summary>
    /// These are optional so a line that lacks them still reads back, with null in their place.
    /// </summary>
    public string? Kind { get; init; }

    public string? TemplateId { get; init; }

    public int? Version { get; init; }

    public string? Action { get; init; }

    public string? Library { get; init; }

    /// <summary>The account the change was made under.</summary>
    public string? User { get; init; }

    /// <summary>The document the line is about.</summary>
    public string? DocumentId { get; init; }

    /// <summary>The matter a document was filed to. Blank when it went nowhere.</summary>
    public string? MatterId { get; init; }

    /// <summary>The record as one JSON line.</summary>
    public string ToLine() => JsonSerializer.Serialize(this, Json);

    /// <summary>The record a line holds; null for a blank or unreadable line or one without an event.</summary>
    public static FirmLogRecord? Parse(string line)
    {
        // Blank lines give null without trying to parse.
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            // Web defaults read property names case-insensitively; a missing required Id, At or
            // Event throws JsonException and so gives null.
            var record = JsonSerializer.Deserialize<FirmLogRecord>(line, Json);
            // A Local time is converted to UTC; an Unspecified one is taken as already UTC and
            // only relabelled, not shifted.
            return record is { Event.Length: > 0 }
                ? record with { At = record.At.Kind == DateTimeKind.Local ? record.At.ToUniversalTime() : DateTime.SpecifyKind(record.At, DateTimeKind.Utc) }
                : null;
        }
        catch (JsonException)
        {
            // An unreadable line gives null instead of throwing, so one bad line in the shared
            // file doesn't stop the rest being read.
            return null;
        }
    }

    /// <summary>
    /// Nulls aren't written, which keeps lines short; an absent property reads back as null, or as
    /// 1 for "v".
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
