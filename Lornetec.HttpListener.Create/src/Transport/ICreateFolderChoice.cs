/*
 * Holds a start string and a title as JSON, dropping either one from the output when it is null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateFolderChoice
{
    [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)]
    string? Start { get; set; }

    [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
    string? Title { get; set; }
}
