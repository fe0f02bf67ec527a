/*
 * Describes a laid-out draft: CSS, a layout id, marks, pages, source and totals. Reference and
 * nullable members vanish from output when null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftLayout
{
    [JsonProperty("css", NullValueHandling = NullValueHandling.Ignore)]
    string Css { get; set; }

    [JsonProperty("layoutId", NullValueHandling = NullValueHandling.Ignore)]
    string LayoutId { get; set; }

    [JsonProperty("marks", NullValueHandling = NullValueHandling.Ignore)]
    List<ILaidMark> Marks { get; set; }

    [JsonProperty("pages", NullValueHandling = NullValueHandling.Ignore)]
    List<ILaidPage> Pages { get; set; }

    /// <summary>
    /// Paragraphs is typed as object, so its shape is not fixed here and readers must test its
    /// runtime type.
    /// </summary>
    [JsonProperty("paragraphs", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? Paragraphs { get; set; }

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }

    /// <summary>
    /// Total and TrackedChanges are nullable, so an unknown value is omitted rather than sent as 0
    /// or false.
    /// </summary>
    [JsonProperty("total", NullValueHandling = NullValueHandling.Ignore)]
    double? Total { get; set; }

    [JsonProperty("trackedChanges", NullValueHandling = NullValueHandling.Ignore)]
    bool? TrackedChanges { get; set; }
}
