/*
 * Supplies drafting aids: a list of guidance style names and the placeholder marks. A null list is
 * omitted when written.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftingAids
{
    [JsonProperty("guidanceStyles", NullValueHandling = NullValueHandling.Ignore)]
    List<string> GuidanceStyles { get; set; }

    [JsonProperty("placeholders", NullValueHandling = NullValueHandling.Ignore)]
    List<IPlaceholderMarks> Placeholders { get; set; }
}
