/*
 * Lists which list a find searches, the matter list or the template library, sent as matterList or
 * templateLibrary.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateFindKind
{
    [EnumMember(Value="matterList")]
    MatterList,
    [EnumMember(Value="templateLibrary")]
    TemplateLibrary,
}
