/*
 * Reports the result of an operation: Done is a bool and is always written, while Link and Message
 * are dropped from the JSON when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateOutcome
{
    [JsonProperty("done", NullValueHandling = NullValueHandling.Ignore)]
    bool Done { get; set; }

    [JsonProperty("link", NullValueHandling = NullValueHandling.Ignore)]
    string Link { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    string Message { get; set; }
}
