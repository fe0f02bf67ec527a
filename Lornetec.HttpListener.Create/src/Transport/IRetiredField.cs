using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>A field the template no longer uses, and the version it stopped being used in.</summary>
    public interface IRetiredField {
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        /// <summary>
        /// A double is never null, so "in" is always written, as 0 when unset.
        /// </summary>
        [JsonProperty("in", NullValueHandling=NullValueHandling.Ignore)]
        double In { get; set; }
    }
}
