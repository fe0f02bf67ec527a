/*
 * Lists which directory people are read from, passed on the wire as its EnumMember word.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// StringEnumConverter writes the EnumMember values, so the JSON carries entra or activeDirectory.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateDirectorySource
{
    [EnumMember(Value="entra")]
    Entra,
    [EnumMember(Value="activeDirectory")]
    ActiveDirectory,
}
