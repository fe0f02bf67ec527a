/*
 * Gives the JSON shape of one firm library entry as five string keys, each left out of serialized
 * output when null. The separate id and libraryId keys sit side by side.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmLibrary
{
    [JsonProperty("connection", NullValueHandling = NullValueHandling.Ignore)]
    string Connection { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("libraryId", NullValueHandling = NullValueHandling.Ignore)]
    string LibraryId { get; set; }

    [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
    string Location { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }
}
