/*
 * One entry in a settings history, carrying the same note, publishedAt, publishedBy and version
 * keys as a settings document. PublishedAt is kept as a string and is not parsed into a date.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmSettingsHistoryEntry
{
    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    string Note { get; set; }

    [JsonProperty("publishedAt", NullValueHandling = NullValueHandling.Ignore)]
    string PublishedAt { get; set; }

    [JsonProperty("publishedBy", NullValueHandling = NullValueHandling.Ignore)]
    string PublishedBy { get; set; }

    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double Version { get; set; }
}
