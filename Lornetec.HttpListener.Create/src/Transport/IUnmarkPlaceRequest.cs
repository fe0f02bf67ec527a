/*
 * Same shape as IUnmarkPartRequest but keyed by slot instead of regionId: the item id, slot,
 * source, and an optional force flag that is omitted when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IUnmarkPlaceRequest {
        [JsonProperty("force", NullValueHandling=NullValueHandling.Ignore)]
        bool? Force { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("slot", NullValueHandling=NullValueHandling.Ignore)]
        string Slot { get; set; }
        [JsonProperty("source", NullValueHandling=NullValueHandling.Ignore)]
        string Source { get; set; }
    }
}
