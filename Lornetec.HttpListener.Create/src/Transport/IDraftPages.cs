/*
 * Returns draft page images as base64 strings plus a Total; no rule here ties Total to the length
 * of the list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftPages
{
    [JsonProperty("pagesBase64", NullValueHandling = NullValueHandling.Ignore)]
    List<string> PagesBase64 { get; set; }

    [JsonProperty("total", NullValueHandling = NullValueHandling.Ignore)]
    double Total { get; set; }
}
