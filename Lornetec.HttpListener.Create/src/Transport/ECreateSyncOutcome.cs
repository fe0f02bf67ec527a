/*
 * Gives how a sync came out, written on the wire as synced, failed, needsSignIn or idle.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateSyncOutcome
{
    [EnumMember(Value="synced")]
    Synced,
    [EnumMember(Value="failed")]
    Failed,
    [EnumMember(Value="needsSignIn")]
    NeedsSignIn,
    [EnumMember(Value="idle")]
    Idle,
}
