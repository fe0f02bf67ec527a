/*
 * Maps an id and label pair to JSON, leaving either string out of the output when it is null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateFilingTarget
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string? Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string? Label { get; set; }
}
