/*
 * Binds a field to an entity path within the source identified by SourceId.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFieldBinding
{
    [JsonProperty("entityPath", NullValueHandling = NullValueHandling.Ignore)]
    string EntityPath { get; set; }

    [JsonProperty("sourceId", NullValueHandling = NullValueHandling.Ignore)]
    string SourceId { get; set; }
}
