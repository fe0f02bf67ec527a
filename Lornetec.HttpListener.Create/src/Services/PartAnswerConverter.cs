/*
 * Converts a PartAnswer to and from JSON. It reads either a bare string, which becomes an answer
 * with only a value, or an object with value, type, source and from fields, and it always writes
 * the object form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Services;

public sealed class PartAnswerConverter : JsonConverter<PartAnswer>
{
    /// <summary>
    /// Used for the nested Stored record instead of the caller's options, so names are camelCase,
    /// matching ignores case, and null fields are left out on write.
    /// </summary>
    private static readonly JsonSerializerOptions Plain = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public override PartAnswer Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            return new()
            {
                Value = reader.GetString()
            };
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("An answer is text or an object.");
        }

        // A JSON null here, or an object without a value, is rejected rather than producing an
        // empty answer.
        var stored = JsonSerializer.Deserialize<Stored>(ref reader, Plain)
            ?? throw new JsonException("An answer is text or an object.");
        if (stored.Value == null)
        {
            throw new JsonException("An answer has a value.");
        }

        // The stored source and from strings become an origin through AnswerSources.Read. A blank
        // type becomes null.
        var origin = AnswerSources.Read(stored.Source, stored.From);
        return new()
        {
            Value = stored.Value,
            Type = string.IsNullOrWhiteSpace(stored.Type) ? null : stored.Type,
            Source = origin.Source,
            From = origin.From
        };
    }

    public override void Write(Utf8JsonWriter writer, PartAnswer value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize
        (
            writer,
            new Stored(value.Value, value.Type, value.Source, value.From),
            Plain
        );
    }

    private sealed record Stored(string? Value, string? Type, string? Source, string? From);
}
