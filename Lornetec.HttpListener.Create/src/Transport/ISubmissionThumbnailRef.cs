/*
 * Identifies a submission's thumbnail by template id and submission id.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmissionThumbnailRef {
        /// <summary>
        /// Small is a plain bool, so it is always written, false included, and a request without it
        /// reads as false.
        /// </summary>
        [JsonProperty("small", NullValueHandling=NullValueHandling.Ignore)]
        bool Small { get; set; }
        [JsonProperty("submissionId", NullValueHandling=NullValueHandling.Ignore)]
        string SubmissionId { get; set; }
        [JsonProperty("templateId", NullValueHandling=NullValueHandling.Ignore)]
        string TemplateId { get; set; }
    }
}
