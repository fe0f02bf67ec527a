/*
 * Gives the JSON shape of a settings listing: permission flags, the current settings as an untyped
 * value, the history of published entries and an optional refusal message.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmSettingsListing
{
    [JsonProperty("canChangeDefaults", NullValueHandling = NullValueHandling.Ignore)]
    bool CanChangeDefaults { get; set; }

    [JsonProperty("canChangeRouting", NullValueHandling = NullValueHandling.Ignore)]
    bool CanChangeRouting { get; set; }

    /// <summary>
    /// CanChooseSeats and SignedOut are nullable. Unlike the two plain flags above, they are left
    /// out entirely when unset instead of being written as false.
    /// </summary>
    [JsonProperty("canChooseSeats", NullValueHandling = NullValueHandling.Ignore)]
    bool? CanChooseSeats { get; set; }

    [JsonProperty("current", NullValueHandling = NullValueHandling.Ignore)]
    object Current { get; set; }

    [JsonProperty("history", NullValueHandling = NullValueHandling.Ignore)]
    List<IFirmSettingsHistoryEntry> History { get; set; }

    [JsonProperty("refusal", NullValueHandling = NullValueHandling.Ignore)]
    string Refusal { get; set; }

    [JsonProperty("signedOut", NullValueHandling = NullValueHandling.Ignore)]
    bool? SignedOut { get; set; }
}
