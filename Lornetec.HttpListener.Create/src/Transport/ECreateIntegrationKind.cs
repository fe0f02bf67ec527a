using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

// Which kind of third-party service a connection entry opens (C-075): filing to a
// document manager, matters from a case system, contacts from one, or people and their
// signature blocks from a directory.
[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateIntegrationKind
{
    /// <summary>
    /// The lower-case EnumMember strings are what goes on the wire; a member can be renamed, but a
    /// value never changed.
    /// </summary>
    [EnumMember(Value="filing")]
    Filing,
    [EnumMember(Value="matters")]
    Matters,
    [EnumMember(Value="contacts")]
    Contacts,
    [EnumMember(Value="directory")]
    Directory,
}
