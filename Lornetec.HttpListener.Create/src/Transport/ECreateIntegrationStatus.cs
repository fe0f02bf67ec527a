using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

// Whether the build this copy came from carries a service, so the Integrations pane
// (C-075) and the controls agree on what's on.
[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateIntegrationStatus
{
    [EnumMember(Value="available")]
    Available,
    /// <summary>
    /// comingSoon is camel-case on the wire; any reader comparing strings must match that exact
    /// casing.
    /// </summary>
    [EnumMember(Value="comingSoon")]
    ComingSoon,
}
