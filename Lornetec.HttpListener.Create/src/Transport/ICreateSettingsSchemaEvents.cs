/*
 * Declares one settings event, "app.show", whose string payload is omitted when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaEvents
{
    [JsonProperty("app.show", NullValueHandling = NullValueHandling.Ignore)]
    string AppShow { get; set; }
}
