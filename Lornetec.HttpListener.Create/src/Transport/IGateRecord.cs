/*
 * Summary of a gate run: check and failure counts held as doubles, a list of failure strings and a
 * reason. The counts are value types, so the null-ignore setting never drops them.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IGateRecord
{
    [JsonProperty("checks", NullValueHandling = NullValueHandling.Ignore)]
    double Checks { get; set; }

    [JsonProperty("failed", NullValueHandling = NullValueHandling.Ignore)]
    double Failed { get; set; }

    [JsonProperty("failures", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Failures { get; set; }

    [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
    string Reason { get; set; }
}
