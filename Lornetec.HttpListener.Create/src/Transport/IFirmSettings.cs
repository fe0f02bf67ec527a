/*
 * Gives the JSON shape of a full firm settings document: nested lists of connections, libraries,
 * matter fields, matter sources, party roles and playbooks, plus publication metadata and a
 * version number. This type is the settings payload of a publish request. Its note, publishedAt,
 * publishedBy and version keys match those of a settings history entry.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmSettings
{
    [JsonProperty("attachTemplate", NullValueHandling = NullValueHandling.Ignore)]
    string AttachTemplate { get; set; }

    [JsonProperty("connections", NullValueHandling = NullValueHandling.Ignore)]
    List<IFirmConnection> Connections { get; set; }

    /// <summary>
    /// DraftingAids and Settings are typed object, so their JSON arrives as whatever token Json.NET
    /// builds and needs a runtime type check.
    /// </summary>
    [JsonProperty("draftingAids", NullValueHandling = NullValueHandling.Ignore)]
    object DraftingAids { get; set; }

    [JsonProperty("firmId", NullValueHandling = NullValueHandling.Ignore)]
    string FirmId { get; set; }

    [JsonProperty("libraries", NullValueHandling = NullValueHandling.Ignore)]
    List<IFirmLibrary> Libraries { get; set; }

    [JsonProperty("matterFields", NullValueHandling = NullValueHandling.Ignore)]
    List<IMatterField> MatterFields { get; set; }

    [JsonProperty("matterSources", NullValueHandling = NullValueHandling.Ignore)]
    List<IFirmMatterSource> MatterSources { get; set; }

    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    string Note { get; set; }

    [JsonProperty("partyRoles", NullValueHandling = NullValueHandling.Ignore)]
    List<IPartyRole> PartyRoles { get; set; }

    [JsonProperty("playbooks", NullValueHandling = NullValueHandling.Ignore)]
    List<IPlaybook> Playbooks { get; set; }

    [JsonProperty("proposals", NullValueHandling = NullValueHandling.Ignore)]
    string Proposals { get; set; }

    [JsonProperty("publishedAt", NullValueHandling = NullValueHandling.Ignore)]
    string PublishedAt { get; set; }

    [JsonProperty("publishedBy", NullValueHandling = NullValueHandling.Ignore)]
    string PublishedBy { get; set; }

    [JsonProperty("sameMatterBy", NullValueHandling = NullValueHandling.Ignore)]
    string SameMatterBy { get; set; }

    [JsonProperty("settings", NullValueHandling = NullValueHandling.Ignore)]
    object Settings { get; set; }

    /// <summary>
    /// Version is a non-nullable double. A missing key leaves it at its default, and the
    /// null-ignore setting never drops it from output.
    /// </summary>
    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double Version { get; set; }
}
