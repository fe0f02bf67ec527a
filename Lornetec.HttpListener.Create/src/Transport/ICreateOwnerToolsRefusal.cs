/*
 * Carries a refusal as a code string and a message string, each left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateOwnerToolsRefusal
{
    [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
    string Code { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    string Message { get; set; }
}
