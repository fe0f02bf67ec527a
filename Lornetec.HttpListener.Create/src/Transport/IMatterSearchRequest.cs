#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A search across every source's matters, most recent first.
/// </summary>
public interface IMatterSearchRequest
{
    /// <summary>
    /// The words to find.
    /// </summary>
    [JsonProperty("query", NullValueHandling = NullValueHandling.Ignore)]
    string Query { get; set; }
}
