/*
 * Gives the JSON shape of a catalogue of binding paths, matter targets and connector and writer
 * descriptors, all held as lists. When a list is null, its key is left out of serialized output.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmCatalogue
{
    [JsonProperty("bindingPaths", NullValueHandling = NullValueHandling.Ignore)]
    List<string> BindingPaths { get; set; }

    [JsonProperty("matterConnectors", NullValueHandling = NullValueHandling.Ignore)]
    List<IMatterConnectorInfo> MatterConnectors { get; set; }

    [JsonProperty("matterTargets", NullValueHandling = NullValueHandling.Ignore)]
    List<string> MatterTargets { get; set; }

    [JsonProperty("profileWriters", NullValueHandling = NullValueHandling.Ignore)]
    List<IProfileWriterInfo> ProfileWriters { get; set; }
}
