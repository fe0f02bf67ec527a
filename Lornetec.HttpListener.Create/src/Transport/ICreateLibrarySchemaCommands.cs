/*
 * Maps the dotted JSON key app.ready, which no C# identifier can spell, to an untyped AppReady
 * object that is omitted when null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateLibrarySchemaCommands
{
    [JsonProperty("app.ready", NullValueHandling = NullValueHandling.Ignore)]
    object? AppReady { get; set; }
}
