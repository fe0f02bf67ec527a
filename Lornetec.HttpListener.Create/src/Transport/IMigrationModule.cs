#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A macro the document carries, and where it is kept.
/// </summary>
public interface IMigrationModule
{
    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    string Kind { get; set; }

    /// <summary>
    /// Lines is a double, so it can carry a fraction and is always sent, 0 included.
    /// </summary>
    [JsonProperty("lines", NullValueHandling = NullValueHandling.Ignore)]
    double Lines { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }

    /// <summary>
    /// The part and element the macro is kept in, left as the word module's own.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    object Source { get; set; }
}
