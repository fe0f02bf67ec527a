/*
 * One seed offer as JSON: its identity, display text, state, an optional sign-off record and
 * version numbers.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISeedOffer {
        [JsonProperty("basis", NullValueHandling=NullValueHandling.Ignore)]
        string Basis { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)]
        string Kind { get; set; }
        [JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)]
        string Name { get; set; }
        [JsonProperty("notes", NullValueHandling=NullValueHandling.Ignore)]
        string Notes { get; set; }
        /// <summary>
        /// SignOff nests an ISeedSignOff object, and the signOff key is dropped entirely when it is
        /// null.
        /// </summary>
        [JsonProperty("signOff", NullValueHandling=NullValueHandling.Ignore)]
        ISeedSignOff SignOff { get; set; }
        [JsonProperty("state", NullValueHandling=NullValueHandling.Ignore)]
        string State { get; set; }
        [JsonProperty("summary", NullValueHandling=NullValueHandling.Ignore)]
        string Summary { get; set; }
        /// <summary>
        /// TakenVersion is nullable, so when unset it stays null and is left out when written,
        /// unlike Version below.
        /// </summary>
        [JsonProperty("takenVersion", NullValueHandling=NullValueHandling.Ignore)]
        double? TakenVersion { get; set; }
        /// <summary>
        /// A plain double is never null, so the null-ignore setting never drops it: it is always
        /// written, and a missing key leaves 0. Json.NET writes a whole number such as 3 as 3.0.
        /// </summary>
        [JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)]
        double Version { get; set; }
    }
}
