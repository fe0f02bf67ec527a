/*
 * A pack name with the seed offers it contains, written as a JSON object with the keys pack and
 * seeds.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISeedListing {
        [JsonProperty("pack", NullValueHandling=NullValueHandling.Ignore)]
        string Pack { get; set; }
        [JsonProperty("seeds", NullValueHandling=NullValueHandling.Ignore)]
        List<ISeedOffer> Seeds { get; set; }
    }
}
