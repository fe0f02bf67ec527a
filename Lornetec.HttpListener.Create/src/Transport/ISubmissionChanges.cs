/*
 * Changes in a submission, split into form, published and wording parts; each is an untyped
 * object, so any JSON value can be held.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmissionChanges {
        [JsonProperty("form", NullValueHandling=NullValueHandling.Ignore)]
        object Form { get; set; }
        [JsonProperty("published", NullValueHandling=NullValueHandling.Ignore)]
        object Published { get; set; }
        [JsonProperty("wording", NullValueHandling=NullValueHandling.Ignore)]
        object Wording { get; set; }
    }
}
