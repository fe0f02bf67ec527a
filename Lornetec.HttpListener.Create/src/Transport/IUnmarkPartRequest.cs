/*
 * Request to unmark a region of an item, identified by id, regionId and source, with an optional
 * force flag.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IUnmarkPartRequest {
        /// <summary>
        /// Force is nullable, so leaving it unset omits it rather than sending false.
        /// </summary>
        [JsonProperty("force", NullValueHandling=NullValueHandling.Ignore)]
        bool? Force { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("regionId", NullValueHandling=NullValueHandling.Ignore)]
        string RegionId { get; set; }
        [JsonProperty("source", NullValueHandling=NullValueHandling.Ignore)]
        string Source { get; set; }
    }
}
