/*
 * Pairs a nullable string request with an ICreateOutcome response for one settings query; a null
 * on either side is omitted.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesAppTestFiling
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    string? Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
