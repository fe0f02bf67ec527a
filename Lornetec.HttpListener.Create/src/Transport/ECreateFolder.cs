/*
 * Names a folder as data, logs or templates, the EnumMember word the converter reads and writes.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateFolder
{
    [EnumMember(Value="data")]
    Data,
    [EnumMember(Value="logs")]
    Logs,
    [EnumMember(Value="templates")]
    Templates,
}
