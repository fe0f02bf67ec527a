/*
 * Pairs an ICreateActivation request with an ICreateOutcome response for one licence query; null
 * members are left out when written.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesLicenceActivate
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ICreateActivation Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
