/*
 * Pair of ids that locates one submission within a template; both are strings under submissionId
 * and templateId.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmissionRef {
        [JsonProperty("submissionId", NullValueHandling=NullValueHandling.Ignore)]
        string SubmissionId { get; set; }
        [JsonProperty("templateId", NullValueHandling=NullValueHandling.Ignore)]
        string TemplateId { get; set; }
    }
}
