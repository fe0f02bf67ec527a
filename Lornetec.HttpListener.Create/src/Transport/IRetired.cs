/*
 * Lists retired items in three groups: fields, regions and slots; regions and slots are bare
 * string ids, while each field is an IRetiredField object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IRetired {
        [JsonProperty("fields", NullValueHandling=NullValueHandling.Ignore)]
        List<IRetiredField> Fields { get; set; }
        [JsonProperty("regions", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Regions { get; set; }
        [JsonProperty("slots", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Slots { get; set; }
    }
}
