/*
 * Pairs a draft id with the ITemplateForm that goes with it; null members are omitted.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftChange
{
    [JsonProperty("form", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateForm Form { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }
}
