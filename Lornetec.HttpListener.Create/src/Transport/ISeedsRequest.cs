/*
 * Request body carrying a list of seed ids under the JSON key ids.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISeedsRequest {
        [JsonProperty("ids", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Ids { get; set; }
    }
}
