/*
 * Groups a schema's commands, events and queries as nested JSON objects, plus a string-to-string
 * state map; any part left null is omitted.
 */
namespace Lornetec.HttpListener.Create.Transport;

using System.Collections.Generic;
using Newtonsoft.Json;

public interface ICreateLibrarySchema
{
    [JsonProperty("commands", NullValueHandling = NullValueHandling.Ignore)]
    ICreateLibrarySchemaCommands? Commands { get; set; }

    [JsonProperty("events", NullValueHandling = NullValueHandling.Ignore)]
    ICreateLibrarySchemaEvents? Events { get; set; }

    [JsonProperty("queries", NullValueHandling = NullValueHandling.Ignore)]
    ICreateLibrarySchemaQueries? Queries { get; set; }

    /// <summary>
    /// State appears in JSON as an object that maps each key to a string value.
    /// </summary>
    [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
    Dictionary<string, string>? State { get; set; }
}
