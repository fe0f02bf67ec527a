/*
 * Pairs a request of any JSON shape with an ICreateOutcome response; a null request or response is
 * left out of output.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesLicenceRefresh
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    object? Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
