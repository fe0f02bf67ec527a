/*
 * Gives the JSON shape of a settings check: a flag for whether defaults change, plus lists of
 * problems, routing changes and warnings as plain strings. Null lists are omitted.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmSettingsCheck
{
    [JsonProperty("changesDefaults", NullValueHandling = NullValueHandling.Ignore)]
    bool ChangesDefaults { get; set; }

    [JsonProperty("problems", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Problems { get; set; }

    [JsonProperty("routingChanges", NullValueHandling = NullValueHandling.Ignore)]
    List<string> RoutingChanges { get; set; }

    [JsonProperty("warnings", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Warnings { get; set; }
}
