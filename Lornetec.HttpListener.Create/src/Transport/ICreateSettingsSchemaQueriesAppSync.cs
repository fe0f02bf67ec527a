/*
 * Pairs an untyped request payload with an ICreateOutcome response for one settings query; null
 * members are dropped when written.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesAppSync
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
