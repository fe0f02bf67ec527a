/*
 * Request body naming, by id, the item whose page edit is to be undone.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IUndoPageEditRequest {
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
    }
}
