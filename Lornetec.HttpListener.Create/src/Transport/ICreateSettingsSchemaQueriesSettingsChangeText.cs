/*
 * Pairs an ICreateTextChange request, a key and its new text, with an ICreateOutcome response;
 * null members are skipped when written.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesSettingsChangeText
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ICreateTextChange Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
