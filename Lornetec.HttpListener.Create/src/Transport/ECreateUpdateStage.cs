/*
 * Each member is written as its camel-case EnumMember word, such as upToDate for UpToDate.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

// The copy's own update stage on the wire.
[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateUpdateStage
{
    /// <summary>
    /// The members and their order match UpdateStage in Services one for one, so a mapping by name
    /// finds a counterpart for every stage.
    /// </summary>
    [EnumMember(Value="notInstalled")]
    NotInstalled,
    [EnumMember(Value="managed")]
    Managed,
    [EnumMember(Value="off")]
    Off,
    [EnumMember(Value="idle")]
    Idle,
    [EnumMember(Value="checking")]
    Checking,
    [EnumMember(Value="upToDate")]
    UpToDate,
    [EnumMember(Value="downloading")]
    Downloading,
    [EnumMember(Value="ready")]
    Ready,
    [EnumMember(Value="failed")]
    Failed,
}
