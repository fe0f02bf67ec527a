/*
 * Request body carrying a single name string, omitted when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IIdentityRequest
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }
}
