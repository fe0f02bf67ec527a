#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// What a source's matters contain, gathered up, for checking before drafting.
/// </summary>
public interface IMatterSourcePreview
{
    /// <summary>
    /// Count is a plain double, so it is always sent, 0 included, unlike NamedByWorkspace and
    /// SharedTotal, which drop out when null.
    /// </summary>
    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
    double Count { get; set; }

    /// <summary>
    /// Typed as object, so Newtonsoft reads a JSON object here as a JObject, and readers must check
    /// its shape themselves.
    /// </summary>
    [JsonProperty("example", NullValueHandling = NullValueHandling.Ignore)]
    object Example { get; set; }

    [JsonProperty("matters", NullValueHandling = NullValueHandling.Ignore)]
    List<IMatterPreviewRow> Matters { get; set; }

    /// <summary>
    /// A null list is left out; an empty one is sent as [].
    /// </summary>
    [JsonProperty("mostlyEmpty", NullValueHandling = NullValueHandling.Ignore)]
    List<IMatterPreviewEmpty> MostlyEmpty { get; set; }

    /// <summary>
    /// How many matters were named with the workspace when it was found,
    /// when it was.
    /// </summary>
    [JsonProperty("namedByWorkspace", NullValueHandling = NullValueHandling.Ignore)]
    double? NamedByWorkspace { get; set; }

    /// <summary>
    /// How the workspace was found, when several spots offered to be.
    /// </summary>
    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    string Note { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }

    /// <summary>
    /// Every matter, when the source has more than fit in `example`.
    /// </summary>
    [JsonProperty("rows", NullValueHandling = NullValueHandling.Ignore)]
    List<IMatterPreviewRow> Rows { get; set; }

    /// <summary>
    /// The folders and labels above them, with how many each covers and an
    /// example.
    /// </summary>
    [JsonProperty("shared", NullValueHandling = NullValueHandling.Ignore)]
    List<IMatterPreviewShared> Shared { get; set; }

    /// <summary>
    /// How many folders and labels the matters belong to.
    /// </summary>
    [JsonProperty("sharedTotal", NullValueHandling = NullValueHandling.Ignore)]
    double? SharedTotal { get; set; }
}
