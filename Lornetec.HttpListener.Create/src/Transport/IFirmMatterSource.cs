/*
 * Gives the JSON shape of one matter source: mostly string keys that name a connection, site, list
 * and key, plus untyped filter and map values. Members that are null are omitted.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmMatterSource
{
    [JsonProperty("connection", NullValueHandling = NullValueHandling.Ignore)]
    string Connection { get; set; }

    /// <summary>
    /// Filter and Map are typed object, so Json.NET hands back whatever JSON token appears, and
    /// readers must test the runtime type.
    /// </summary>
    [JsonProperty("filter", NullValueHandling = NullValueHandling.Ignore)]
    object Filter { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
    string Key { get; set; }

    [JsonProperty("list", NullValueHandling = NullValueHandling.Ignore)]
    string List { get; set; }

    [JsonProperty("map", NullValueHandling = NullValueHandling.Ignore)]
    object Map { get; set; }

    [JsonProperty("site", NullValueHandling = NullValueHandling.Ignore)]
    string Site { get; set; }

    [JsonProperty("system", NullValueHandling = NullValueHandling.Ignore)]
    string System { get; set; }
}
