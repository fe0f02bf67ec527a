/*
 * Asks for draft pages by id together with a count; Count is a double, so it is always written.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftPagesRef
{
    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
    double Count { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }
}
