/*
 * Maps the dotted JSON key library.changed, which no C# identifier can spell, to an untyped
 * LibraryChanged object that is omitted when null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateLibrarySchemaEvents
{
    [JsonProperty("library.changed", NullValueHandling = NullValueHandling.Ignore)]
    object? LibraryChanged { get; set; }
}
