#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A search of a source's matters by written identifier.
/// </summary>
public interface IMatterSourceSearch
{
    /// <summary>
    /// A nested object; when null, the whole source key is left out.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    IFirmMatterSource Source { get; set; }

    [JsonProperty("term", NullValueHandling = NullValueHandling.Ignore)]
    string Term { get; set; }
}
