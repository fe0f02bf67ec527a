using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Models;

/// <summary>
/// The serializer options the service and its clients share, so the house style is
/// written in exactly one place: JSON is camelCase throughout, and every enum value
/// travels as a camelCase string, both ways.
/// </summary>
public static class CreateJson
{
    /// <summary>
    /// Sets the house style on the given options, so options built apart speak the same
    /// form as <see cref="Options" />.
    /// </summary>
    public static void Configure(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;

        // A null is left out of the output rather than written as null.
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;

        // Enums are written as camelCase strings. On read the converter still accepts integer
        // values too, as it does by default.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
    }

    /// <summary>The options every JSON body on this service uses, both ways.</summary>
    /// <remarks>
    /// Nullable annotations are not enforced on these.
    /// </remarks>
    public static JsonSerializerOptions Options { get; } = CreateOptions(strict: false);

    /// <summary>
    /// The options for JSON this service reads back from disk: the same house style, but
    /// nullable annotations enforced.
    /// </summary>
    public static JsonSerializerOptions Stored { get; } = CreateOptions(strict: true);

    private static JsonSerializerOptions CreateOptions(bool strict)
    {
        // With RespectNullableAnnotations on, a null for a non-nullable property throws
        // JsonException instead of being accepted.
        var options = new JsonSerializerOptions { RespectNullableAnnotations = strict };

        // Configure must run before first use, because options become read-only once they have
        // been used and changing them then throws.
        Configure(options);

        return options;
    }
}
