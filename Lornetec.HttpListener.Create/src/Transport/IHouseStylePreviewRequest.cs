/*
 * Request body for a house-style preview: a template id and a culture string, plus untyped
 * guidance styles and placeholders that Json.NET fills with whatever JSON token it receives.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IHouseStylePreviewRequest
{
    [JsonProperty("culture", NullValueHandling = NullValueHandling.Ignore)]
    string Culture { get; set; }

    [JsonProperty("guidanceStyles", NullValueHandling = NullValueHandling.Ignore)]
    object GuidanceStyles { get; set; }

    [JsonProperty("placeholders", NullValueHandling = NullValueHandling.Ignore)]
    object Placeholders { get; set; }

    [JsonProperty("templateId", NullValueHandling = NullValueHandling.Ignore)]
    string TemplateId { get; set; }
}
