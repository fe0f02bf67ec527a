/*
 * How one slot is printed: the field it reads, a case setting, what it prints, and a separator
 * plus a distinct last separator, all as optional strings.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISlotDefinition {
        [JsonProperty("case", NullValueHandling=NullValueHandling.Ignore)]
        string Case { get; set; }
        [JsonProperty("field", NullValueHandling=NullValueHandling.Ignore)]
        string Field { get; set; }
        [JsonProperty("lastSeparator", NullValueHandling=NullValueHandling.Ignore)]
        string LastSeparator { get; set; }
        [JsonProperty("prints", NullValueHandling=NullValueHandling.Ignore)]
        string Prints { get; set; }
        [JsonProperty("separator", NullValueHandling=NullValueHandling.Ignore)]
        string Separator { get; set; }
    }
}
