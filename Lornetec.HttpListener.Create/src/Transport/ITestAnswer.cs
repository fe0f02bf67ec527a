/*
 * One answer for a test run: a field id and the value given for it, both as strings.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITestAnswer {
        [JsonProperty("fieldId", NullValueHandling=NullValueHandling.Ignore)]
        string FieldId { get; set; }
        [JsonProperty("value", NullValueHandling=NullValueHandling.Ignore)]
        string Value { get; set; }
    }
}
