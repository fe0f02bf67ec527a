using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

// How a draft's thumbnail stands on the wire. The pane reads "state" first, because
// the absence of a picture means three different things.
[JsonConverter(typeof(StringEnumConverter))]
public enum EDraftThumbnailState
{
    [EnumMember(Value="ready")]
    Ready,
    /// <summary>
    /// The order differs from DraftThumbnailState, where Failed comes last, so convert between them
    /// by name, never by int.
    /// </summary>
    [EnumMember(Value="failed")]
    Failed,
    [EnumMember(Value="drawing")]
    Drawing,
    [EnumMember(Value="noWord")]
    NoWord,
}
