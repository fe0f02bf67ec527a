/*
 * Pairs an ILogExportRequest with its ILogExport reply, each omitted from the JSON when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateLibrarySchemaQueriesLogExport
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ILogExportRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ILogExport Response { get; set; }
}
