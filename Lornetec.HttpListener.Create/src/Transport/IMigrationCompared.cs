#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// How a document read on its own agrees with the finished form it was read
/// into, each word by its value.
/// </summary>
public interface IMigrationCompared
{
    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    string Message { get; set; }

    /// <summary>
    /// Outcome is free text; this type enforces no set of values.
    /// </summary>
    [JsonProperty("outcome", NullValueHandling = NullValueHandling.Ignore)]
    string Outcome { get; set; }
}
