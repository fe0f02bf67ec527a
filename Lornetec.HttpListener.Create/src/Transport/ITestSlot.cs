/*
 * Text that one slot received in a test, tied to the slot id and to the field id it came from.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITestSlot {
        [JsonProperty("fieldId", NullValueHandling=NullValueHandling.Ignore)]
        string FieldId { get; set; }
        [JsonProperty("slotId", NullValueHandling=NullValueHandling.Ignore)]
        string SlotId { get; set; }
        [JsonProperty("text", NullValueHandling=NullValueHandling.Ignore)]
        string Text { get; set; }
    }
}
