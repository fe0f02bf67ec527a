#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A matter remembered by an id the link filled.
/// </summary>
public interface IMatterRememberRequest
{
    /// <summary>
    /// Left out of sent JSON when null; a missing id reads back as null.
    /// </summary>
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }
}
