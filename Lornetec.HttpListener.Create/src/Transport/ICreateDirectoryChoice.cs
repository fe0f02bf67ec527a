/*
 * Pairs a display label with an ECreateDirectorySource value as a JSON choice, and a null label is
 * omitted on output.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateDirectoryChoice
{
    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string? Label { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    ECreateDirectorySource Value { get; set; }
}
