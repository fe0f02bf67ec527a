/*
 * Pairs a numeric request with an ICreateOutcome response; a double is never null, so Request is
 * always written, unlike Response.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesAppUseFirmLibrary
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    double Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
