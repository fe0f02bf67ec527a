/*
 * Pairs an untyped, nullable request with an ICreateOutcome response for one licence query; either
 * member is omitted from output when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesLicenceDeactivate
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
