using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// The trust boundary: an event checked against <see cref="TelemetryCatalogue" />, each
/// property coerced to its declared shape. What it returns is the whole answer - a
/// property it does not recognise is dropped here rather than by trusting a caller's
/// restraint, text is hashed here rather than left to one, and every value is capped
/// here against a caller that never read the cap.
/// </summary>
public static partial class TelemetrySanitiser
{
    /// <summary>Largest count sent verbatim; above it, the cap itself.</summary>
    public const int CountCap = 100_000;

    /// <summary>Longest duration sent; later is recorded as this.</summary>
    public static readonly TimeSpan DurationCap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The remote properties of <paramref name="telemetryEvent" />, coerced and
    /// sanitised. <c>null</c> for an unknown name. A value that cannot be coerced to
    /// its declared shape takes no place in the output.
    /// </summary>
    public static Dictionary<string, string>? Sanitise(TelemetryEvent telemetryEvent, byte[] secret)
    {
        // An unknown name yields null, which a caller can tell apart from a known event whose
        // properties all fell away (an empty dictionary).
        if (!TelemetryCatalogue.ByName.TryGetValue(telemetryEvent.Name, out var spec))
        {
            return null;
        }

        // Ordinal, so keys are case-sensitive and culture plays no part.
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walking the catalogue's list, not the caller's values, means an undeclared key is never
        // read, let alone sent.
        foreach (var property in spec.Properties)
        {
            // A declared property the caller left out is simply absent, not sent empty.
            if (!telemetryEvent.Values.TryGetValue(property.Name, out var value))
            {
                continue;
            }

            // Null means the value had the wrong type or shape, and the property is then omitted;
            // a Choice outside its list becomes "other" instead.
            if (Value(property, value, secret) is { } sanitised)
            {
                // Indexer, not Add: a name declared twice in the catalogue keeps its last value
                // rather than throwing.
                output[property.Name] = sanitised;
            }
        }

        // Values are already capped: counts to 0..100,000 and durations to 0..600,000 ms, so
        // 250,000 is sent as "100000".
        return output;
    }

    /// <summary>
    /// One value coerced to <paramref name="property" />'s declared shape, or <c>null</c> when it cannot be coerced - the
    /// property then takes no place in the event.
    /// </summary>
    public static string? Value(TelemetryProperty property, object value, byte[] secret) => property.Kind switch
    {
        TelemetryKind.Choice when value is string text => property.Choices is { } declared
                                                           && declared.Contains(text, StringComparer.Ordinal)
            ? text
            : "other",
        TelemetryKind.Count when Whole(value) is { } count => Math.Clamp(count, 0, CountCap)
            .ToString(CultureInfo.InvariantCulture),
        TelemetryKind.Bucket when Whole(value) is { } count => Bucket(count),
        TelemetryKind.Duration when Milliseconds(value) is { } measured => Math.Clamp(
                measured,
                0,
                (long)DurationCap.TotalMilliseconds)
            .ToString(CultureInfo.InvariantCulture),
        TelemetryKind.Flag when value is bool flag => flag ? "true" : "false",
        TelemetryKind.Version when value is string text && VersionPattern().IsMatch(text) => text,
        TelemetryKind.Pseudonym when value is Pseudonym pseudonym => Hash(secret, property.Name, pseudonym.Raw),
        TelemetryKind.Code when value is CodeNames names => Truncate(names.Value, 1_000),
        _ => null,
    };

    /// <summary>
    /// Sixteen lower-case hex characters of the HMAC of <paramref name="purpose" /> and
    /// <paramref
    ///     name="raw" />
    ///
    /// under <paramref name="secret" />: the same pair, the same hash, which lets the operator count distinct things without the host ever seeing one
    /// of them.
    /// </summary>
    public static string Hash(byte[] secret, string purpose, string raw) => Convert.ToHexString(
            HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{purpose}\n{raw}")),
            0,
            8)
        .ToLowerInvariant();

    /// <summary>The bucket a byte count falls in.</summary>
    public static string Bucket(long bytes) => bytes switch
    {
        <= 0 => "0",
        < 10_000 => "<10k",
        < 100_000 => "10k-100k",
        < 1_000_000 => "100k-1m",
        < 10_000_000 => "1m-10m",
        _ => ">10m",
    };

    /// <summary>A whole number, <c>null</c> for anything else.</summary>
    private static long? Whole(object value) => value switch
    {
        int i => i,
        long l => l,
        short s => s,
        _ => null,
    };

    /// <summary>Whole milliseconds, from a <see cref="TimeSpan" />, an <c>int</c> or a <c>long</c>.</summary>
    private static long? Milliseconds(object value) => value switch
    {
        TimeSpan span => (long)span.TotalMilliseconds,
        int i => i,
        long l => l,
        _ => null,
    };

    /// <summary>
    /// Cuts by UTF-16 code units: a Code value keeps at most its first 1,000, so 1,200 characters
    /// become 1,000.
    /// </summary>
    private static string Truncate(string text, int length) => text.Length > length ? text[..length] : text;

    /// <summary>
    /// Generated at compile time rather than new-ed inside the method: a <see cref="Regex" /> built on every call is
    /// slow.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,6}(\.[0-9]{1,6}){0,3}(-[a-z]{1,12}(\.[0-9]{1,6})?)?$")]
    private static partial Regex VersionPattern();
}
