/*
 * Lists which answers go with a document: all, only printed ones, or none, each serialized as its
 * lower-case EnumMember word.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateDocumentAnswers
{
    [EnumMember(Value="all")]
    All,
    [EnumMember(Value="printed")]
    Printed,
    [EnumMember(Value="none")]
    None,
}
