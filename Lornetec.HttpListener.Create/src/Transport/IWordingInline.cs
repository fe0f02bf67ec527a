/*
 * Describes one inline piece of wording as JSON, with its text, label and optional bold, italic
 * and underline flags.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IWordingInline
    {
        /// <summary>
        /// The three formatting flags are nullable booleans, so an unset flag is omitted from
        /// serialized JSON rather than written as false.
        /// </summary>
        [JsonProperty("bold", NullValueHandling = NullValueHandling.Ignore)]
        bool? Bold { get; set; }

        [JsonProperty("italic", NullValueHandling = NullValueHandling.Ignore)]
        bool? Italic { get; set; }

        [JsonProperty("keep", NullValueHandling = NullValueHandling.Ignore)]
        string Keep { get; set; }

        [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
        string Label { get; set; }

        [JsonProperty("run", NullValueHandling = NullValueHandling.Ignore)]
        string Run { get; set; }

        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        string Text { get; set; }

        [JsonProperty("underline", NullValueHandling = NullValueHandling.Ignore)]
        bool? Underline { get; set; }
    }
}
