/*
 * Holds documents and library strings under JSON keys of the same names, each omitted from the
 * output when null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateFolderMode
{
    [JsonProperty("documents", NullValueHandling = NullValueHandling.Ignore)]
    string? Documents { get; set; }

    [JsonProperty("library", NullValueHandling = NullValueHandling.Ignore)]
    string? Library { get; set; }
}
