using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lornetec.HttpListener.Create.Transport;

// Which text setting a policy lock covers: the template library, the matter-list
// site and list names, or the directory's server, search base and admission attribute.
[JsonConverter(typeof(StringEnumConverter))]
public enum ECreateTextSetting
{
    [EnumMember(Value="templateLibrary")]
    TemplateLibrary,
    /// <summary>
    /// Wire values are dotted paths such as "matterList.site"; the dot is part of the string, not
    /// nesting in the JSON.
    /// </summary>
    [EnumMember(Value="matterList.site")]
    MatterListSite,
    [EnumMember(Value="matterList.list")]
    MatterListList,
    [EnumMember(Value="directory.server")]
    DirectoryServer,
    [EnumMember(Value="directory.searchBase")]
    DirectorySearchBase,
    [EnumMember(Value="directory.admissionAttribute")]
    DirectoryAdmissionAttribute,
}
