/*
 * Request body naming a submission to reject and the template it belongs to, with an optional
 * reason; all three are strings, omitted from the JSON when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IRejectRequest {
        [JsonProperty("reason", NullValueHandling=NullValueHandling.Ignore)]
        string Reason { get; set; }
        [JsonProperty("submissionId", NullValueHandling=NullValueHandling.Ignore)]
        string SubmissionId { get; set; }
        [JsonProperty("templateId", NullValueHandling=NullValueHandling.Ignore)]
        string TemplateId { get; set; }
    }
}
