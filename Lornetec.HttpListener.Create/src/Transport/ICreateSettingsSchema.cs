/*
 * Groups the settings contract into commands, events, queries and state, each as its own interface
 * under the JSON keys of the same names. A null group is omitted from the JSON.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchema
{
    [JsonProperty("commands", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaCommands Commands { get; set; }

    [JsonProperty("events", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaEvents Events { get; set; }

    [JsonProperty("queries", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueries Queries { get; set; }

    [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaState State { get; set; }
}
