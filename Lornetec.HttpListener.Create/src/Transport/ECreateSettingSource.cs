/*
 * Each value serializes as its EnumMember word.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

// Where one setting's value came from.
[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateSettingSource
{
    [EnumMember(Value="policy")]
    Policy,
    [EnumMember(Value="firm")]
    Firm,
    [EnumMember(Value="user")]
    User,
    /// <summary>
    /// The EnumMember word differs from the member name only in case, so the JSON carries
    /// buildDefault.
    /// </summary>
    [EnumMember(Value="buildDefault")]
    BuildDefault,
    [EnumMember(Value="none")]
    None,
}
