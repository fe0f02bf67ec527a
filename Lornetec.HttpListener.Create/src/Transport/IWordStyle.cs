/*
 * Describes a Word style as JSON: its kind, display name and style id, plus optional numbering and
 * outline settings.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IWordStyle
    {
        [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
        string Kind { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        string Name { get; set; }

        /// <summary>
        /// Numbered and OutlineLevel are nullable, so when unset they are left out of serialized
        /// JSON.
        /// </summary>
        [JsonProperty("numbered", NullValueHandling = NullValueHandling.Ignore)]
        bool? Numbered { get; set; }

        [JsonProperty("outlineLevel", NullValueHandling = NullValueHandling.Ignore)]
        double? OutlineLevel { get; set; }

        [JsonProperty("styleId", NullValueHandling = NullValueHandling.Ignore)]
        string StyleId { get; set; }
    }
}
