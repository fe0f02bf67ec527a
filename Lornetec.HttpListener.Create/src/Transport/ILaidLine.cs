/*
 * Gives the JSON shape of one laid line: its page, y, height and start as doubles, plus lists of
 * left and right values.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ILaidLine
{
    [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)]
    double Height { get; set; }

    /// <summary>
    /// Lefts and Rights are lists of doubles that are omitted when null. The scalar members are
    /// value types, which the null-ignore setting never drops.
    /// </summary>
    [JsonProperty("lefts", NullValueHandling = NullValueHandling.Ignore)]
    List<double> Lefts { get; set; }

    [JsonProperty("page", NullValueHandling = NullValueHandling.Ignore)]
    double Page { get; set; }

    [JsonProperty("rights", NullValueHandling = NullValueHandling.Ignore)]
    List<double> Rights { get; set; }

    [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)]
    double Start { get; set; }

    [JsonProperty("y", NullValueHandling = NullValueHandling.Ignore)]
    double Y { get; set; }
}
