/*
 * Describes one connector sync as a JSON object for Newtonsoft.Json, binding each property to a
 * fixed camelCase key and leaving null values out when written.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateConnectorSync
{
    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
    double? Count { get; set; }

    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
    string? Error { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string? Id { get; set; }

    [JsonProperty("integration", NullValueHandling = NullValueHandling.Ignore)]
    string? Integration { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string? Label { get; set; }

    [JsonProperty("lastSynced", NullValueHandling = NullValueHandling.Ignore)]
    string? LastSynced { get; set; }

    /// <summary>
    /// Outcome is a non-nullable enum, so NullValueHandling.Ignore never drops it on output, and an
    /// unset outcome is written with the enum's default value.
    /// </summary>
    [JsonProperty("outcome", NullValueHandling = NullValueHandling.Ignore)]
    ECreateSyncOutcome Outcome { get; set; }

    [JsonProperty("summary", NullValueHandling = NullValueHandling.Ignore)]
    string? Summary { get; set; }
}
