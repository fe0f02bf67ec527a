/*
 * Names a draft layout by id, with an optional Raw flag that is omitted when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftLayoutRef
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("raw", NullValueHandling = NullValueHandling.Ignore)]
    bool? Raw { get; set; }
}
