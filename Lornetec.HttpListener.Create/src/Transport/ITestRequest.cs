/*
 * Test request naming the item to test by id and carrying a list of field answers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITestRequest {
        [JsonProperty("answers", NullValueHandling=NullValueHandling.Ignore)]
        List<ITestAnswer> Answers { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
    }
}
