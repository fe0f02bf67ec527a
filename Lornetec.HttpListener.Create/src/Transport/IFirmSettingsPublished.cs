/*
 * Result of a publish attempt: the check that ran, whether it finished or needs confirmation, and
 * the version. The version is nullable, so it is omitted when none is set.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmSettingsPublished
{
    [JsonProperty("check", NullValueHandling = NullValueHandling.Ignore)]
    IFirmSettingsCheck Check { get; set; }

    [JsonProperty("done", NullValueHandling = NullValueHandling.Ignore)]
    bool Done { get; set; }

    [JsonProperty("needsConfirmation", NullValueHandling = NullValueHandling.Ignore)]
    bool NeedsConfirmation { get; set; }

    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double? Version { get; set; }
}
