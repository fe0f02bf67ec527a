/*
 * Pairs a double request with an ICreateOutcome response; a double cannot be null, so only
 * Response can be dropped from output.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesAppUseFound
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    double Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
