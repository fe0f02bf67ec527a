/*
 * Gives the JSON shape of one firm connection as a flat set of string keys plus two untyped
 * values, libraries and profile. Every member is a reference type, so NullValueHandling.Ignore
 * drops any unset member from serialized output instead of writing null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmConnection
{
    [JsonProperty("cabinet", NullValueHandling = NullValueHandling.Ignore)]
    string Cabinet { get; set; }

    [JsonProperty("clientId", NullValueHandling = NullValueHandling.Ignore)]
    string ClientId { get; set; }

    [JsonProperty("cloud", NullValueHandling = NullValueHandling.Ignore)]
    string Cloud { get; set; }

    [JsonProperty("documentClass", NullValueHandling = NullValueHandling.Ignore)]
    string DocumentClass { get; set; }

    [JsonProperty("folder", NullValueHandling = NullValueHandling.Ignore)]
    string Folder { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }

    /// <summary>
    /// Because this is typed object, Json.NET fills it with whatever token the JSON holds, such as
    /// a JObject, a JArray or a plain value. Callers must check its runtime type before use.
    /// </summary>
    [JsonProperty("libraries", NullValueHandling = NullValueHandling.Ignore)]
    object Libraries { get; set; }

    [JsonProperty("library", NullValueHandling = NullValueHandling.Ignore)]
    string Library { get; set; }

    [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
    string Path { get; set; }

    /// <summary>
    /// This is also typed object, so the same runtime type check applies as for Libraries.
    /// </summary>
    [JsonProperty("profile", NullValueHandling = NullValueHandling.Ignore)]
    object Profile { get; set; }

    [JsonProperty("region", NullValueHandling = NullValueHandling.Ignore)]
    string Region { get; set; }

    [JsonProperty("server", NullValueHandling = NullValueHandling.Ignore)]
    string Server { get; set; }

    [JsonProperty("system", NullValueHandling = NullValueHandling.Ignore)]
    string System { get; set; }

    [JsonProperty("tenantId", NullValueHandling = NullValueHandling.Ignore)]
    string TenantId { get; set; }
}
