/*
 * Describes an integration for JSON with id, label and description strings and two enums, kind and
 * status.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateIntegration
{
    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    string? Description { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string? Id { get; set; }

    /// <summary>
    /// Kind and Status are non-nullable enums, so both are always serialized, even when left at
    /// their default values.
    /// </summary>
    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    ECreateIntegrationKind Kind { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string? Label { get; set; }

    [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
    ECreateIntegrationStatus Status { get; set; }
}
