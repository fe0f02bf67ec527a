/*
 * Describes one connection as a flat JSON object of seven optional strings, each bound to its
 * camelCase key and omitted when null.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateFirmConnection
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string? Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string? Label { get; set; }

    [JsonProperty("library", NullValueHandling = NullValueHandling.Ignore)]
    string? Library { get; set; }

    [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
    string? Path { get; set; }

    [JsonProperty("server", NullValueHandling = NullValueHandling.Ignore)]
    string? Server { get; set; }

    /// <summary>
    /// Inside this interface the simple name System binds to this property, so any later reference
    /// to the System namespace here needs global::System.
    /// </summary>
    [JsonProperty("system", NullValueHandling = NullValueHandling.Ignore)]
    string? System { get; set; }

    [JsonProperty("tenantId", NullValueHandling = NullValueHandling.Ignore)]
    string? TenantId { get; set; }
}
