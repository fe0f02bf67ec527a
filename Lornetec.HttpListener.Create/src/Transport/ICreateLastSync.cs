/*
 * Records a last sync as JSON with an at string, an ok flag that is always written, and a said
 * string that is omitted when null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateLastSync
{
    [JsonProperty("at", NullValueHandling = NullValueHandling.Ignore)]
    string? At { get; set; }

    [JsonProperty("ok", NullValueHandling = NullValueHandling.Ignore)]
    bool Ok { get; set; }

    [JsonProperty("said", NullValueHandling = NullValueHandling.Ignore)]
    string? Said { get; set; }
}
