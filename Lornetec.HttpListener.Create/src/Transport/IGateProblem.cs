/*
 * One problem from a gate check, pairing the check name with its message.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IGateProblem
{
    [JsonProperty("check", NullValueHandling = NullValueHandling.Ignore)]
    string Check { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    string Message { get; set; }
}
