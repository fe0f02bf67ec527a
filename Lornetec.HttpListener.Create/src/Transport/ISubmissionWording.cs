/*
 * Wording of a submission: a count of changes, the segments it is made of and a text summary.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmissionWording {
        /// <summary>
        /// Changes is a double, so it is always written and reads as 0 when the key is missing.
        /// </summary>
        [JsonProperty("changes", NullValueHandling=NullValueHandling.Ignore)]
        double Changes { get; set; }
        [JsonProperty("segments", NullValueHandling=NullValueHandling.Ignore)]
        List<IWordingSegment> Segments { get; set; }
        [JsonProperty("summary", NullValueHandling=NullValueHandling.Ignore)]
        string Summary { get; set; }
    }
}
