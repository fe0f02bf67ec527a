/*
 * Describes one library as JSON with connection, key, location and name strings plus a primary
 * flag.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateLibrary
{
    [JsonProperty("connection", NullValueHandling = NullValueHandling.Ignore)]
    string? Connection { get; set; }

    [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
    string? Key { get; set; }

    [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
    string? Location { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string? Name { get; set; }

    /// <summary>
    /// Primary is a non-nullable bool, so false is written out rather than omitted, unlike the null
    /// strings above.
    /// </summary>
    [JsonProperty("primary", NullValueHandling = NullValueHandling.Ignore)]
    bool Primary { get; set; }
}
