/*
 * Settings for a document id: its format, its placement, and an Off flag that, being nullable, is
 * left out of the JSON unless set.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITemplateDocId {
        [JsonProperty("format", NullValueHandling=NullValueHandling.Ignore)]
        string Format { get; set; }
        [JsonProperty("off", NullValueHandling=NullValueHandling.Ignore)]
        bool? Off { get; set; }
        [JsonProperty("placement", NullValueHandling=NullValueHandling.Ignore)]
        string Placement { get; set; }
    }
}
