/*
 * Holds the four string inputs of a document ID preview: format, placement, style and the template
 * id they apply to. Null strings are omitted when written.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDocIdPreviewRequest
{
    [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)]
    string Format { get; set; }

    [JsonProperty("placement", NullValueHandling = NullValueHandling.Ignore)]
    string Placement { get; set; }

    [JsonProperty("style", NullValueHandling = NullValueHandling.Ignore)]
    string Style { get; set; }

    [JsonProperty("templateId", NullValueHandling = NullValueHandling.Ignore)]
    string TemplateId { get; set; }
}
